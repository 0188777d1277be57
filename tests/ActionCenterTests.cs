/*
 * Exercises ActionCenter directly, with no client around it. Because xUnit builds a new instance
 * of the class for every test, each test gets an empty center, and the constructor's handler
 * counts every pending-list update. The tests cover four rules: removal by group, merging of
 * requests that share an id, a single client-update entry, and what app cancel, deactivate and
 * message-of-the-day confirmation take out of the pending list.
 */
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Xunit;

namespace Tests;

/// <summary>Gateway requests and controller-driven actions: the ActionCenter's rules for pending actions (groups, merging, removal, app cancel, deactivate, MOTD).</summary>
public class ActionCenterTests
{
    private readonly ActionCenter _center = new(new ClientAppSource());
    private int _updates;

    /// <summary>
    /// Raised once per change to the pending list, so tests can check how many changes a call made.
    /// </summary>
    public ActionCenterTests() => _center.OnPendingConsumerActionsUpdated += () => _updates++;

    /// <summary>
    /// Both the remedy and the action reuse the id, and the remedy gets Guid.Empty. The AppCancel
    /// theory uses this ReasonAction as its dismissable kind.
    /// </summary>
    private static ReasonAction Reason(string id, string group) => new(new RemedyProperties(id, Guid.Empty, id), id, group);

    /// <summary>
    /// Pending ids joined with commas in list order, so an empty list gives "". Each entry is cast
    /// to UserAction.
    /// </summary>
    private string Ids() => string.Join(",", _center.GetPendingConsumerActions().Select(a => ((UserAction)a).Id));

    [Theory]
    [InlineData("a", "c,d")]
    [InlineData("d", "a,b,c")]
    [InlineData("x", "a,b,c,d")]
    public void RemovingAnActionRemovesItsWholeGroup(string removed, string left)
    {
        // a and b share g1, c is alone in g2, and d has no group. Removing a takes b too, leaving
        // "c,d". Removing d takes only d, since a null group links it to nothing.
        UserAction[] actions = [Reason("a", "g1"), new DisplayMessageAction("b", "b", "g1"), new DisplayMessageAction("c", "c", "g2"), new DisplayMessageAction("d", "d", null)];
        foreach (var action in actions) _center.RequestNewInput(action);
        // "x" is never requested, so it stands for removing an action the center does not hold.
        var target = actions.FirstOrDefault(a => a.Id == removed) ?? new DisplayMessageAction("x", "x", null);
        // Reset so that only the removal's events are counted.
        _updates = 0;
        _center.RemoveRequest(target);
        Assert.Equal(left, Ids());
        // An unknown target keeps its Created state and raises no event. A known one ends Finished
        // with exactly one event, even when its group takes two actions.
        Assert.Equal(removed == "x" ? ActionState.Created : ActionState.Finished, target.State);
        Assert.Equal(removed == "x" ? 0 : 1, _updates);
    }

    [Fact]
    public void RequestNewInputMergesGroupsKeepsOrderAndOneClientUpdate()
    {
        var first = Reason("r", "g1");
        _center.RequestNewInput(first);
        _center.RequestNewInput(new NewClientUpdateAction());
        // The same id "r" as first, so the center merges into first: no new entry, and g2 is
        // appended to first.GroupIds.
        _center.RequestNewInput(Reason("r", "g2"));
        var update = new NewClientUpdateAction();
        // A second client-update request replaces the first one in place, which the Assert.Same at
        // index 1 checks.
        _center.RequestNewInput(update);
        // Clearing the returned list leaves the center's pending actions intact, so the list
        // handed out is not the center's own.
        _center.GetPendingConsumerActions().Clear();
        Assert.Equal("r,new-client-update", Ids());
        Assert.Same(update, _center.GetPendingConsumerActions()[1]);
        Assert.Equal(["g1", "g2"], first.GroupIds);
        _center.RemoveRequest(update, silent: true);
        Assert.Equal("r", Ids());
        // Four requests give four events; the silent removal adds none.
        Assert.Equal(4, _updates);
    }

    [Theory]
    [InlineData(true, false, true, true)]
    [InlineData(false, false, true, false)]
    [InlineData(false, true, false, true)]
    [InlineData(true, false, false, false)]
    public void AppCancelRemovesDismissableAndDeactivateRemovesNotSupported(bool dismissable, bool notSupported, bool appCancelled, bool removed)
    {
        // Rows: a dismissable reason is removed by app cancel; a plain message survives app
        // cancel; a NotSupported message is removed by deactivate; a reason survives deactivate.
        UserAction action = dismissable ? Reason("a", null) : new DisplayMessageAction("a", "a", null);
        action.NotSupported = notSupported;
        _center.RequestNewInput(action);
        // Activated first, so both exits are seen to clear Active.
        _center.ActivateAction("a");
        Assert.True(action.Active);
        if (appCancelled) _center.AppCancelled("a");
        else _center.DeactivateAction("a");
        Assert.False(action.Active);
        Assert.Equal(removed ? "" : "a", Ids());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConfirmedMessageOfTheDayGoesAndIsRememberedOnlyWhenHidden(bool hide)
    {
        var confirmed = new List<string>();
        _center.OnMessageOfTheDayConfirmed += (collective, message) => confirmed.Add(collective + ":" + message);
        _center.RequestNewInput(new MessageOfTheDayAction("host", "Hello"));
        // The message-of-the-day action's id. It leaves the list in both cases, but the event
        // fires only when hide is true, carrying the collective and message given at creation
        // ("host:Hello").
        _center.ConfirmMessageOfTheDay("message-of-the-day", hide);
        Assert.Equal("", Ids());
        Assert.Equal(hide ? ["host:Hello"] : [], confirmed);
    }
}
