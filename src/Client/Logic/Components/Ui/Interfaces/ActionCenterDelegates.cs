/*
 * Signatures for the events of the action center interfaces. Every one returns void, so handlers
 * pass nothing back to whoever raises the event.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

public delegate void AppCancelledDelegate(string id);
public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool result);
public delegate void AppTriggeredDelegate(string id);
public delegate void AutoLoginCancelledDelegate();
public delegate void MessageOfTheDayConfirmedDelegate(string collective, string message);
public delegate void PendingConsumerActionsUpdatedDelegate();
/// <summary>
/// The live app instance is nullable, so a link may be sent without one.
/// </summary>
public delegate void SamlLinkDelegate(string url, Guid? liveAppInstance);
public delegate void WeblinkActivatedDelegate(string url);
