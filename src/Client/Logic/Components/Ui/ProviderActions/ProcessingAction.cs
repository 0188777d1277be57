/*
 * Adds a Processing flag to actions. SubmitWithProcessing sets it before submitting, and a
 * Submitted or Cancelled state change clears it.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class ProcessingAction : Action, IProcessingAction
    {
        private bool _processing;

        public event ProcessingDoneDelegate OnProcessingDone;
        
        public bool Processing
        {
            get => _processing;
            set
            {
                _processing = value;
                // OnProcessingDone fires on every set to false, even when the flag was already
                // false, and never on a set to true.
                if (!_processing)
                {
                    OnProcessingDone?.Invoke();
                }
            }
        }
        
        protected ProcessingAction()
        {
            OnStateChange += HandleStateChanged;
        }

        private void HandleStateChanged(ActionState state)
        {
            if (state is ActionState.Submitted or ActionState.Cancelled)
            {
                Processing = false;
            }
        }

        protected void SubmitWithProcessing()
        {
            Processing = true;
            Submit();
        }
    }
}
