using System;

namespace Shared.Service.Exceptions;

/// <summary>
/// The identity provider's login cannot be answered without a user (headless service).
/// </summary>
public class ProviderNotSupportedException(string message) : Exception(message);
