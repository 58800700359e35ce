/*
 * Declares the shared enumerations for connection errors, run transcripts and phases, navigation
 * sections, preview targets, prompt delivery, file kinds, close actions and login results. No
 * member has an explicit value, so each number follows declaration order, and inserting or
 * reordering members shifts every later value.
 */
namespace HoopCore;

public enum HoopConnectionErrorKind
{
    Address, Authentication, Incompatible, Busy, Rejected, Trust, Offline
}

public enum TerminalRunEntryKind
{
    Owner, Hoop, Tool, Approval, Question, Notice
}

public enum HoopRailSection
{
    Overview, Chat, Files, Memory, Calendar, Tasks, Spaces, Apps, Network, Settings
}

/// <summary>
/// Idle is the default value, so an unset phase reads as Idle rather than Connecting.
/// </summary>
public enum TerminalRunPhase
{
    Idle, Connecting, Starting, Thinking, Running, WaitingApproval, WaitingAnswer,
    Stopping, Stopped, Done, Failed, Disconnected, Offline
}

public enum HoopPromptState { Sending, Queued, Delivered, Failed, Uncertain }

public enum HoopDelivery { Editing, Queued, Uncertain }

public enum HoopOutcomeKind { Hoop, Create, Pc }

public enum HoopPreviewTarget
{
    Overview,
    Desk,
    Files,
    FilePreview,
    Previews,
    Memory,
    Calendar,
    Tasks,
    Mail,
    Talk,
    Contacts,
    Study,
    Reader,
    Phone,
    Finance,
    Trade,
    Browser,
    Desktop,
    Home,
    Apps,
    Spaces,
    Network,
    Settings,
    SharedSettings,
    Door,
    Drafts
}

public enum HoopFileKind
{ None, Image, Pdf, Audio, Video }

/// <summary>
/// Ask is member zero, so an unassigned close action reads as Ask.
/// </summary>
public enum HoopCloseAction
{ Ask, Minimize, Exit, Cancel }

/// <summary>
/// Success is member zero, so an unassigned login result reads as Success.
/// </summary>
public enum HoopLoginResult
{ Success, Rejected, Busy, SecondFactorRequired }
