/*
 * Shared vocabulary for the native WPF interface: the connection states, the IHoopShell contract
 * through which pages reach the model, network, media and navigation, the list of pages, fixed
 * layout and colour tokens, and network error kinds.
 */
namespace Hoop;

using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using HoopCore;

public enum HoopConnectionState { Disconnected, Connecting, Authenticated, Recovery }

/// <summary>
/// Pages depend on this interface rather than on a window, so navigation (Show, OpenHoopPage,
/// OpenHoop) and notifications go through one host.
/// </summary>
public interface IHoopShell {
	HoopRemoteModel Model { get; }
	NetworkClient Network { get; }
	HoopMusicPlayer Media { get; }
	bool Preview { get; }
	Window Host { get; }
	HoopPage Page { get; }
	void Show(HoopPage page);
	void Notify(string message);
	void RefreshAppearance();
	void StartNewConversation();
	void OpenDesktop(string? host = null);
	void OpenHoopPage(string path);
	void ChangeHoop();
	void OpenHoop(string path);
	void OpenSharedPage(string path);
}

public enum HoopPage { Overview, Desk, Home, Files, Memory, Calendar, Tasks, Mail, Talk, Contacts, Study, Reader, FilePreview, Previews, Phone, Finance, Trade, Browser, Desktop, Apps, Spaces, Network, Settings, SharedSettings, Door, Drafts, NavigationSettings, Catalog }

/// <summary>
/// Numeric tokens are sizes, radii and widths; each colour comes as a Light and Dark pair of six
/// hex digits with no leading '#'.
/// </summary>
internal static class NativeDesignTokens {
	public const double Space1 = 4, Space2 = 8, Space3 = 12, Space4 = 16,
		Space5 = 24, Space6 = 32, Tap = 44, Row = 48, RadiusXs = 6, RadiusSm = 10,
		RadiusMd = 14, RadiusLg = 18, RadiusXl = 24, RadiusXxl = 28, RailWidth = 56,
		RailIcon = 18, RailHit = 40, HistoryWidth = 232;
	public const string LightBackground = "FCFBF6", DarkBackground = "141410", LightSidebar = "F5F3EB",
		DarkSidebar = "191812", LightSurface = "FFFFFF", DarkSurface = "1C1B15",
		LightPaper = "FFFFFF", DarkPaper = "24231C", LightText = "1C1A14", DarkText = "E8E6DD",
		LightDim = "8B877A", DarkDim = "8F8B7E", LightRailInk = "747167", DarkRailInk = "969184",
		LightOwner = "9C7500", DarkOwner = "F5B301", LightAgent = "2A78D6", DarkAgent = "5B9BEF",
		LightSuccess = "3F9E58", DarkSuccess = "6FBF85", LightFailure = "D03B3B", DarkFailure = "E66767",
		LightWarning = "C77B28", DarkWarning = "D99A55";
	/// <summary>
	/// Duration for fast animations in milliseconds.
	/// </summary>
	public const int MotionFastMs = 120;
}

public enum NetworkErrorKind { Unsupported, Busy, TooLarge, InvalidReply, Missing }
