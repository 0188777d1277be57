/*
 * Session-side contract of the action center. Its events announce app launches, triggers and
 * cancellations, auto-login cancellation and message-of-the-day confirmations. Its methods pass
 * user or session requests in by id or URL.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The session-facing requests of the ActionCenter.
/// </summary>
public interface IActionCenterSession
{
    event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
    event AppTriggeredDelegate OnAppTriggered;
    event AppCancelledDelegate OnAppCancelled;
    event AutoLoginCancelledDelegate OnAutoLoginCancelled;
    event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

    void CleanUp();
    void AppTriggered(string id);
    void AppCancelled(string id);
    void SendWeblink(string url);
    void SendSamlLink(string url, Guid? liveAppInstance);
    void ActivateAction(string id);
    void DeactivateAction(string id);
    void CancelAutoLogin();
    /// <summary>
    /// The caller passes an id and a hide flag, while the confirmed event carries the collective
    /// and the message.
    /// </summary>
    void ConfirmMessageOfTheDay(string id, bool hideMessage);
}
