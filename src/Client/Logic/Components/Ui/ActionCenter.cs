/*
 * Keeps a shared list of pending actions for the UI and turns UI calls into events for the rest of
 * the client. Producers add actions with RequestNewInput and take them out with RemoveRequest. The
 * UI reads a snapshot through GetPendingConsumerActions and refreshes on
 * OnPendingConsumerActionsUpdated, while OnSendCurrentState fires after cancels, deactivations and
 * store changes. Only IUserAction actions can be looked up by Id. Removing an action also removes
 * every action that shares one of its group ids, and list access goes through _actionsLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui
{
    public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        /// <summary>
        /// Pending actions in insertion order. At most one NewClientUpdateAction is kept, because
        /// adding one drops the others.
        /// </summary>
        private readonly List<IAction> _actions;
        /// <summary>
        /// Guards every read and change of _actions: the UI, each gateway, the action tasks and the
        /// session loop use the list at once. Events run outside it.
        /// </summary>
        private readonly object _actionsLock = new();
        private readonly IShortcutHandler _shortcutHandler;
        private AppShortcutStore _appShortcutStore;
        
        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCancelledDelegate OnAppCancelled;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event SamlLinkDelegate OnSendSamlLink;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event AutoLoginCancelledDelegate OnAutoLoginCancelled;
        public event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            // Replacing the store pushes the current state out at once, so listeners see the new
            // shortcuts without a separate call.
            set
            {
                _appShortcutStore = value;
                SendCurrentState();
            }
        }
        
        public ActionCenter(IShortcutHandler shortcutHandler)
        {
            _actions = new List<IAction>();
            _appShortcutStore = new AppShortcutStore();

            _shortcutHandler = shortcutHandler;
            // Weblinks opened through the shortcut handler go out on the same OnSendWeblink event
            // as direct SendWeblink calls.
            _shortcutHandler.WeblinkActivated += SendWeblink;
        }

        public void CleanUp()
        {
            lock (_actionsLock)
            {
                // Loops over a copy, stopping the task of each OTP action before the list is
                // emptied.
                foreach (var action in _actions.ToList())
                {
                    if (action is OtpAction otpAction)
                    {
                        otpAction.StopTask();
                    }
                }
                _actions.Clear();
            }
            _appShortcutStore.Clear();
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void Launch(string uri, string source)
        {
            Log.Info($"Launching App with URL '{uri}'");
            var result = _shortcutHandler.HandleUrl(uri);
            OnAppShortcutLaunched?.Invoke(uri, source, result);
        }

        public void AppTriggered(string id)
        {
            OnAppTriggered?.Invoke(id);
        }

        public void AppCancelled(string id)
        {
            // The cancel event fires even when no user action has this id. Only a found action is
            // deactivated, and it is removed only if it is dismissable.
            OnAppCancelled?.Invoke(id);
            var action = GetUserActionFromId(id);
            if (action == null) return;

            action.Deactivate();
            if (action.Dismissable)
                RemoveRequest(action);
            SendCurrentState();
        }

        public void SendWeblink(string url)
        {
            OnSendWeblink?.Invoke(url);
        }

        public void SendSamlLink(string url, Guid? liveAppInstance)
        {
            OnSendSamlLink?.Invoke(url, liveAppInstance);
        }

        public void ActivateAction(string id)
        {
            var action = GetUserActionFromId(id);
            if (action == null)
            {
                Log.Debug($"Nothing to activate '{id}'.");
                return;
            }

            action.Activate();
        }

        public void DeactivateAction(string id)
        {
            var action = GetUserActionFromId(id);
            if (action == null)
            {
                Log.Debug($"Nothing to deactivate '{id}'.");
                return;
            }

            action.Deactivate();
            // Unlike a cancel, a deactivate removes the action only when it is marked
            // NotSupported. Either way the UI state is resent.
            if (action.NotSupported)
                RemoveRequest(action);
            SendCurrentState();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            // Scans only actions that implement IUserAction. With duplicate ids the first in list
            // order wins, and an unknown id gives null.
            lock (_actionsLock)
                return _actions.Where(action => action is IUserAction).Cast<IUserAction>()
                    .FirstOrDefault(ua => ua.Id == id);
        }
        
        public List<IAction> GetPendingConsumerActions()
        {
            Log.Trace("Retrieve pending consumer actions");
            lock (_actionsLock)
                return _actions.ToList();
        }
        
        public void RequestNewInput(IAction action)
        {
            // If a matching action is already listed, adding is skipped. The action is still told
            // to wait for input and the UI is still notified.
            lock (_actionsLock)
                if (!ActionAlreadyExist(action))
                    AddAction(action);
            
            Log.Debug($"Request new input for '{action.PrintClassName()}'");
            action.WaitForUserInput();
            NotifyActionUpdated(action);
        }

        /// <summary>
        /// Finish is called only on the passed action, and only after the lock is released. With
        /// silent set, the UI notification is skipped.
        /// </summary>
        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (Log.IsDebugEnabled)
            {
                var silently = silent ? "silently" : "";
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silently}");
            }
            lock (_actionsLock)
            {
                if (!ActionAlreadyExist(action))
                {
                    Log.Debug("Action could not be found");
                    return;
                }

                try
                {
                    // Try to remove them all
                    List<IAction> actionsToRemove = new List<IAction>();
                    // Example: removing A with groups [1] while B has [1, 2] and C has [2] removes
                    // A and B but leaves C.
                    foreach (var groupId in action.GroupIds)
                    {
                        actionsToRemove.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
                    }
                    
                    foreach (var actionToRemove in actionsToRemove)
                    {
                        // An action matched under two group ids appears twice in actionsToRemove.
                        // The second List.Remove just returns false.
                        _actions.Remove(actionToRemove);
                    }

                    _actions.Remove(action);
                }
                catch (ArgumentOutOfRangeException)
                {
                    Log.Warn("Action already removed.");
                    return;
                }
            }
            action.Finish();

            if (!silent)
                NotifyActionUpdated(action);
        }

        /// <summary>
        /// Called only with _actionsLock held. GetUserActionFromId takes the same lock again, which
        /// the lock statement allows on the same thread.
        /// </summary>
        private void AddAction(IAction action)
        {
            // A user action with group ids whose Id is already listed is not added again. Instead
            // its group ids are merged into the listed one, so listed [1] and new [1, 3] leave the
            // listed action with [1, 3].
            if (action is IUserAction { GroupIds.Count: > 0 })
            {
                var userAction = action as IUserAction;
                var existingAction = GetUserActionFromId(userAction.Id);
                if (existingAction != null)
                {
                    //Add any missing groupIds to an existing action 
                    userAction.GroupIds.ForEach(e =>
                    {
                        if (!existingAction.GroupIds.Contains(e))
                            existingAction.GroupIds.Add(e);
                    });
                    return;
                }
            }

            // Drops any earlier NewClientUpdateAction so only the newest stays.
            if (action is NewClientUpdateAction)
            {
                foreach (var a in _actions.FindAll(a => a is NewClientUpdateAction))
                {
                    _actions.Remove(a);
                }
            }
            _actions.Add(action);
        }
        
        /// <summary>
        /// Without group ids this is plain membership via Contains. With group ids, the first
        /// listed action equal to it must also have GroupIds that Equals reports equal, or the
        /// action counts as new.
        /// </summary>
        private bool ActionAlreadyExist(IAction action)
        {
            if (action.GroupIds.Count == 0)
                return _actions.Contains(action);

            //if action has groupId, it compares both the action and the groupIds
            var sameAction = _actions.Find(a => a.Equals(action));
            if (sameAction == null)
                return false;
            return action.GroupIds.Equals(sameAction.GroupIds);
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        /// <summary>
        /// Runs over a snapshot. Setting Processing to false also raises each login action's
        /// OnProcessingDone.
        /// </summary>
        public void CancelAutoLogin()
        {
            foreach (IAction currentAction in GetPendingConsumerActions())
            {
                if (currentAction is AuthenticationLoginAction authenticationLoginAction)
                {
                    authenticationLoginAction.AutoLoginOngoing = false;
                    authenticationLoginAction.Processing = false;
                }
            }

            OnAutoLoginCancelled?.Invoke();
        }

        public void ConfirmMessageOfTheDay(string id, bool hideMessage)
        {
            // Only a listed MessageOfTheDayAction is confirmed. It is removed first, and listeners
            // hear of it only when the user asked to hide the message.
            if (GetUserActionFromId(id) is MessageOfTheDayAction messageOfTheDayAction)
            {
                RemoveRequest(messageOfTheDayAction);
                if (hideMessage)
                {
                    OnMessageOfTheDayConfirmed?.Invoke(messageOfTheDayAction.Collective, messageOfTheDayAction.Message);
                }
            }
        }
        
        private void NotifyActionUpdated(IAction action)
        {
            if (action != null)
                NotifyOnPendingConsumerActionsUpdated();
        }
        
        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }
}
