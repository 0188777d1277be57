/*
 * Parameterless void signature for the OnProcessingDone event of IProcessingAction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public delegate void ProcessingDoneDelegate();
