/*
 * Lists the saved-connection states and the available workflow actions.
 */
namespace HoopConnect.Core;

public enum SavedConnection { Empty, Ready, NeedsAccess }

public enum WorkflowAction { Add, Authorize, Connect, Disconnect, Recheck, Help }
