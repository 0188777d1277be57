/*
 * A gateway request for a reason, which is sent to the controller like an OTP.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId)
    : RemedyRequest(message, remedyProperties, actionIdentifier, groupId);
