using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Input;
using CalbeRen.Core;
using CalbeRen.Core.Abstractions;
using CalbeRen.Core.Api;
using CalbeRen.Core.Auth;
using CalbeRen.Core.Text;
using CalbeRen.Platform;

namespace CalbeRen.App
{
    /// <summary>
    /// The Grammarly-style inline helper. Detects when focus moves INTO a text
    /// field (or text is selected there) without any keyboard shortcut, then
    /// shows a small badge near the caret. Clicking the badge opens a
    /// bubble with one-click actions that transform the field's content via
    /// the server.
    /// </summary>
    public sealed partial class SelectionBubble : IDisposable
    {
        #region P/Invoke
        /// <summary>
        /// The floor of 2 pixels keeps a tiny mouse jitter from counting as a selection drag, even
        /// if the system reports a smaller value.
        /// </summary>
        private static readonly int MouseSelectionDragX = Math.Max(2, GetSystemMetrics(SM_CXDRAG));
        private static readonly int MouseSelectionDragY = Math.Max(2, GetSystemMetrics(SM_CYDRAG));
        #endregion

        #region Prompt box
        private void OpenPromptBox(Point at)
        {
            try
            {
                // A transform in progress or a hidden bubble means there is nothing to attach a
                // prompt box to.
                if (_busy) return;
                if (_window is not { IsVisible: true }) return;

                // Menus and any earlier box are closed first, so at most one prompt box is ever
                // open.
                _window.CloseMenus();
                ClosePromptBox();
                _window.PromptBoxOpen = true;
                _promptBox = new PromptComposer(_lastTypedPrompt,
                    text =>
                    {
                        // The box reference and the open flag are cleared before the prompt runs.
                        // This way the run never sees a box that is already gone.
                        _promptBox = null;
                        if (_window is not null) _window.PromptBoxOpen = false;
                        _lastTypedPrompt = text;
                        // This is fire-and-forget. RunTypedPromptAsync catches and logs its own
                        // exceptions, so nothing is lost unobserved.
                        _ = RunTypedPromptAsync(text);
                    },
                    (clickedAway, unfinished) =>
                    {
                        _promptBox = null;
                        if (_window is not null) _window.PromptBoxOpen = false;
                        // An empty draft doesn't wipe the previously remembered prompt. Only
                        // non-empty unfinished text replaces it.
                        if (unfinished.Length > 0) _lastTypedPrompt = unfinished;
                        HandBackTheKeyboard();
                        // The bubble is hidden only when the box closed because of a click
                        // elsewhere. Other ways of closing leave it up.
                        if (clickedAway) HideBubbleNow();
                    });
                _promptBox.ShowAt(at.X, at.Y);
            }
            catch (Exception ex)
            {
                // On failure the open flag is reset, so the window doesn't stay in prompt-box mode
                // with no box.
                Diag.Log($"[bubble] OpenPromptBox EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                _promptBox = null;
                if (_window is not null) _window.PromptBoxOpen = false;
            }
        }

        private async Task RunTypedPromptAsync(string text)
        {
            try
            {
                HandBackTheKeyboard();
                // Focus is handed back to the target field first. This pause gives that window
                // time to take the keyboard before the prompt runs against it.
                await Task.Delay(120).ConfigureAwait(true);
                OnCustomPrompt(text);
            }
            catch (Exception ex)
            {
                Diag.Log($"[bubble] RunTypedPromptAsync EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>Returns keyboard focus to the field the bubble was opened for.</summary>
        private void HandBackTheKeyboard()
        {
            try
            {
                // With no captured field there is nothing to refocus, so this is a no-op.
                if (_capturedTarget == IntPtr.Zero) return;
                _injector.FocusWindow(_capturedTarget);
            }
            catch (Exception ex)
            {
                Diag.Log($"[bubble] focus hand-back failed: {ex.GetType().Name}");
            }
        }
        #endregion

        #region Targeting, detection, automation
        // True when the foreground window is one of the Windows console hosts
        // (classic conhost, Windows Terminal, pseudo-console, ConEmu, mintty).
        private static bool ForegroundIsConsole()
        {
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            var sb = new StringBuilder(256);
            // A return of zero means the class name couldn't be read. In that case the window is
            // treated as not a console.
            if (GetClassName(fg, sb, sb.Capacity) == 0) return false;
            string cls = sb.ToString();
            return cls == "ConsoleWindowClass" // conhost (classic console)
                || cls == "CASCADIA_HOSTING_WINDOW_CLASS" // Windows Terminal window
                || cls == "PseudoConsoleWindow" // ConPTY surface inside Windows Terminal
                || cls == "VirtualConsoleClass" // ConEmu
                || cls == "mintty"; // Git Bash / Cygwin terminal
        }

        // True when the foreground thread shows a real caret in its focused window.
        private static bool ForegroundHasTextCaret()
        {
            var foreground = GetForegroundWindow();
            if (foreground == IntPtr.Zero) return false;

            // A thread id of zero means the lookup failed, so there is no thread whose GUI state
            // can be queried.
            uint thread = GetWindowThreadProcessId(foreground, out _);
            if (thread == 0) return false;

            var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
            if (!GetGUIThreadInfo(thread, ref info)) return false;

            // A caret counts only when it sits in the focused window itself and has a positive
            // height. A zero-height or stray caret handle doesn't qualify.
            return info.hwndCaret != IntPtr.Zero
                && info.hwndCaret == info.hwndFocus
                && info.rcCaretBottom > info.rcCaretTop;
        }
        // Processes where a "field" detection is wrong: our OWN UI, file
        // pickers/explorers, Windows shell and admin panels, launchers, dev
        // consoles and password managers.
        private static readonly HashSet<string> WritingAssistantExcludedApps = new(StringComparer.OrdinalIgnoreCase)
        {
            // ours
            "DicText", "CalbeRen",
            // file pickers / explorers
            "explorer", "totalcmd", "totalcmd64", "dopus", "freecommander",
            "freecommanderxe", "xyplorer", "onecommander", "files", "q-dir",
            "7zfm", "winrar", "peazip", "bandizip",
            // Windows shell + admin panels (taskbar search, start, settings, RDP name boxes)
            "searchhost", "searchapp", "startmenuexperiencehost", "shellexperiencehost",
            "systemsettings", "control", "rundll32",
            "mmc", "regedit", "taskmgr", "eventvwr", "services", "compmgmt",
            "devmgmt", "diskmgmt", "perfmon", "resmon", "secpol", "gpedit",
            "certmgr", "lusrmgr", "printmanagement",
            "optionalfeatures", "cleanmgr", "everything", "everything64", "listary",
            "flow.launcher", "powertoys.powerlauncher", "ueli", "wox",
            // dev / admin consoles
            "cmd", "powershell", "pwsh", "windowsterminal", "wt", "conhost",
            "mintty", "putty", "kitty", "wezterm-gui", "alacritty", "mobaxterm",
            "mremoteng",
            // password managers — never propose or apply over a vault entry
            "1password", "1password7", "1passwordbrowsersupport", "bitwarden",
            "keepass", "keepassxc", "lastpass", "dashlane", "nordpass",
            "protonpass", "enpass",
        };

        // Spreadsheet cells. When the answer being read lands in one of these,
        // it is TABLE DATA, not prose to rewrite — "translate" and "fix
        // grammar" must never run over a column.
        private static readonly HashSet<string> SpreadsheetApps = new(StringComparer.OrdinalIgnoreCase)
        {
            "excel", "et", "wps", "calc", "soffice", "gnumeric",
        };

        // Chat and conference apps whose compose field is a single-line
        // plain-text box.
        private static readonly HashSet<string> WholeFieldApps = new(StringComparer.OrdinalIgnoreCase)
        {
            "teams", "ms-teams", "slack", "discord", "whatsapp", "telegram",
            "signal", "skype", "messenger", "element", "mattermost", "zoom",
        };

        private static readonly string AppVersion = System.Reflection.Assembly
            .GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";

        // Browser chrome (url bar / search box / find box) — editing there is
        // navigation, not writing.
        private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
        {
            "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc",
            "chromium", "librewolf",
        };

        // Navigation keys — Home/End/Arrows/Page*. A keypress of only these
        // doesn't change the field.
        private static readonly HashSet<int> NavKeys = new() { 37, 38, 39, 40, 33, 34, 35, 36 };

        // Office apps that show their own selection UI.
        private static readonly HashSet<string> OwnSelectionUiApps = new(StringComparer.OrdinalIgnoreCase)
        {
            "winword", "excel", "powerpnt", "onenote", "outlook", "olk",
        };

        /// <summary>Outlook processes (classic and new).</summary>
        private static readonly HashSet<string> OutlookApps = new(StringComparer.OrdinalIgnoreCase)
        {
            "outlook", "olk",
        };

        /// <summary>Send-button names across Outlook's UI languages.</summary>
        private static readonly string[] OutlookSendLabels =
        {
            "Send", "Senden", "Envoyer", "Enviar", "Invia", "Verzenden", "Sende",
            "Skicka", "Lähetä", "Wyślij", "Odeslat", "Küldés", "Trimite", "Gönder",
            "Αποστολή", "Отправить", "Надіслати", "שליחה", "שלח", "إرسال", "送信",
            "发送", "傳送", "보내기", "ส่ง", "Gửi", "Kirim", "भेजें",
        };

        // Window title words naming a file-open/save or similar dialog.
        private static readonly string[] NonWritingDialogTitleTerms =
        {
            "open", "save", "save as", "select", "choose", "browse", "attach", "upload",
            "import", "export", "insert", "pick", "folder", "properties", "options",
            "settings", "print",
        };

        // Automation names of file, folder and shell fields that are not writing surfaces.
        private static readonly string[] NonWritingAutomationTerms =
        {
            "file name", "filename", "folder name", "new folder", "save as", "save file",
            "open file", "open folder", "choose file", "select file", "select folder",
            "attach file", "upload file", "browse for folder", "directory", "file path",
            "folder path", "rename", "items view", "folder view", "navigation pane",
            "preview pane", "details pane", "file explorer", "windows explorer", "this pc",
            "quick access", "recycle bin", "desktop", "breadcrumb", "address band",
            "run dialog", "command prompt",
        };

        // Window classes of dialogs and shell views.
        private static readonly string[] NonWritingClassTerms =
        {
            "#32770", "CabinetWClass", "ExploreWClass", "Progman", "WorkerW",
            "SHELLDLL_DefView", "DirectUIHWND", "SysListView32", "UIItemsView",
            "NamespaceTreeControl", "Breadcrumb Parent", "ToolbarWindow32",
            "ComboBoxEx32", "DUIViewWndClassName",
        };

        // Word processors and plain-text editors.
        private static readonly HashSet<string> DocumentEditorApps = new(StringComparer.OrdinalIgnoreCase)
        {
            "winword", "wps", "wpsoffice", "soffice", "swriter", "libreoffice", "onenote", "onenoteim", "notepad", "wordpad", "write", "scrivener", "atlantis", "abiword",
        };

        // Field names that mark credentials, contact and payment data, one-time
        // codes, and browser address/search boxes.
        private static readonly string[] SensitiveAutomationTerms =
        {
            "password", "passcode", "pin code", "email", "e-mail", "address and search",
            "address bar", "search box", "search field", "search or enter", "omnibox", "url",
            "location bar", "phone", "credit card", "card number", "expiration", "cvv", "cvc",
            "security code", "one-time", "one time", "otp", "verification code",
            "authentication code", "authenticator", "two-factor", "2fa",
        };

        // PDF reader processes.
        private static readonly HashSet<string> PdfReaderProcesses = new(StringComparer.OrdinalIgnoreCase)
        {
            "acrord32", "acrobat", "foxitpdfreader", "foxitreader", "foxitphantompdf",
            "sumatrapdf", "pdfxedit", "nitropdf", "drawboardpdf", "microsoft.msedge.pdf",
        };

        private static string _fgNameCache = "?";
        private static string _browserAddressCacheTitle = "";

        private sealed class SelectionCapture(
            string Text,
            Rect? Bounds,
            POINT FallbackPoint,
            TextPatternRange? Range = null)
        {
            public string Text { get; } = Text;
            public Rect? Bounds { get; } = Bounds;
            public POINT FallbackPoint { get; } = FallbackPoint;
            public TextPatternRange? Range { get; } = Range;
        }
        #endregion

        #region Automation plumbing
        /// <summary>Adds an element once, keyed by its automation identity.</summary>
        private static void AddCandidate(AutomationElement? element, HashSet<string> seen, List<AutomationElement> elements)
        {
            if (element is null) return;
            string key = AutomationKey(element);
            // Candidates reached by several paths are deduplicated by automation key. The first
            // occurrence keeps its place in the order.
            if (seen.Add(key))
                elements.Add(element);
        }

        /// <summary>Adds an element and up to nine of its control-view ancestors.</summary>
        private static void AddCandidateWithAncestors(AutomationElement? element, HashSet<string> seen, List<AutomationElement> elements)
        {
            var current = element;
            // The depth bound means the element plus at most nine ancestors. A GetParent failure
            // ends the walk with whatever was collected so far.
            for (int depth = 0; current is not null && depth < 10; depth++)
            {
                AddCandidate(current, seen, elements);
                try { current = TreeWalker.ControlViewWalker.GetParent(current); }
                catch { break; }
            }
        }

        /// <summary>Short log description of an element: control type and up to 60 chars of its name.</summary>
        internal static string DescribeElement(AutomationElement? e)
        {
            if (e is null) return "none";
            var info = e.Current;
            string name = (info.Name ?? "").Replace('\n', ' ');
            // Newlines are flattened and the name is cut to 60 characters, so each description
            // fits on one log line.
            return info.ControlType.ProgrammaticName.Replace("ControlType.", "") + " '" + (name.Length > 60 ? name[..60] : name) + "'";
        }

        /// <summary>
        /// The selected text under the point, from the first candidate that has
        /// one, else from its ancestors (marked as such).
        /// </summary>
        private static string? ReadSelectionAtPoint(POINT pt)
        {
            if (TryCaptureAnySelection(pt) is { } capture)
                return capture.Text;
            string? fromAncestors = SelectionFromAncestors(pt);
            // The prefix marks text that came from an ancestor rather than from a candidate under
            // the point.
            if (fromAncestors != null)
                return "[ancestor] " + fromAncestors;
            return null;
        }
        #endregion

        #region Text transformations
        private async Task<(string? SelectionText, string? Paragraph)> CaptureSelectedTextAndParagraphAsync(POINT pt)
        {
            // Reading through automation can block on the target app. It runs off the UI thread
            // with a timeout, and a timeout yields no capture.
            var capture = await RunOffThreadWithTimeoutAsync(() => TryCaptureAnySelection(pt), UiaReadTimeoutMs).ConfigureAwait(true);
            string? text = capture?.Text;
            string? context = null;
            // Only selections of modest size are worth pulling context for:
            // short ones are the "translate/explain this phrase" case where
            // context changes everything; half-page selections transform as-is.
            TextPatternRange? range = capture?.Range;
            // Context is read only when automation returned a text range and the selection is
            // non-blank and shorter than ContextMaxLength. The read is off-thread with the same
            // timeout.
            if (range != null && !string.IsNullOrWhiteSpace(text) && text!.Length < ContextMaxLength)
                context = await RunOffThreadWithTimeoutAsync(
                    () => SurroundingParagraph(range, text), UiaReadTimeoutMs).ConfigureAwait(true);
            // The clipboard fallback runs only when automation produced no usable text. If the
            // capture has no range, context stays null.
            if (string.IsNullOrWhiteSpace(text))
            {
                text = await GlobeClipboardFallbackAsync(
                    _injector,
                    ClipboardShortcutSuppressed()).ConfigureAwait(true);
            }

            return (text, context);
        }
        // Terms the model must leave untouched: the ones that fired here, then
        // the custom vocabulary and the right side of replacements. Capped so
        // the list stays cheap.
        private List<string> PreserveTerms(IEnumerable<string> fired) =>
            fired.Concat(_settings.ActiveVocabulary)
                .Concat(_settings.ActiveReplacements.Select(r =>
                    r.TryGetValue("to", out var t) ? t : ""))
                .Select(t => t.Trim()).Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
        #endregion

        #region Auth
        /// <summary>
        /// Sends a transform request with a valid session; on an auth error
        /// while logged in, forces one token refresh and retries once.
        /// </summary>
        private async Task<TransformResponse> TransformWithAuthRetryAsync(TransformRequest request)
        {
            // The first check refreshes only when needed. If even that fails there is no session
            // to send with, so the call fails as an auth error without reaching the server.
            if (!await _auth.EnsureValidAccessTokenAsync(false).ConfigureAwait(true))
                throw new ApiException(401, "Could not refresh session");
            try
            {
                return await _api.TransformAsync(request, _auth.EffectiveApiKey, _auth.DeviceId, default).ConfigureAwait(true);
            }
            catch (ApiException api) when (api.IsAuthError && _auth.IsLoggedIn)
            {
                // If the forced refresh fails, the original auth exception is rethrown rather than
                // a new one.
                if (!await _auth.EnsureValidAccessTokenAsync(true).ConfigureAwait(true))
                    throw;
                return await _api.TransformAsync(request, _auth.EffectiveApiKey, _auth.DeviceId, default).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// The translate CARD: its own metered request whose result is shown
        /// in the card rather than written into the field.
        /// </summary>
        private async Task FillTranslationCardAsync(TranslationCard card, string text, string? context, string app,
            string language, bool switchWhenAlreadyInIt)
        {
            // The epoch taken here identifies this request. Every later write to the card checks
            // it.
            int epoch = card.BeginRequest();
            try
            {
                Diag.Log($"[bubble] translating a selection into the card len={text.Length} into {language}");
                // AlternateLanguage is sent only when switching is allowed and the configured
                // output language differs in base language from the requested target. Otherwise it
                // is null.
                var response = await TransformWithAuthRetryAsync(new TransformRequest
                {
                    Text = text,
                    TransformMode = "translate",
                    Tone = _settings.Tone,
                    ReadingLevel = "standard",
                    TargetLanguage = language,
                    InputLanguage = "auto",
                    InputAlreadyMetered = false,
                    AppContext = app,
                    Context = context,
                    AlternateLanguage = switchWhenAlreadyInIt &&
                        BaseLanguage(_settings.OutputLanguage ?? "") != BaseLanguage(language)
                        ? _settings.OutputLanguage : null,
                }).ConfigureAwait(true);
                // A newer request may have started on the card while this one was in flight. Its
                // epoch no longer matches, so this stale result is dropped instead of overwriting
                // the newer one.
                if (!card.IsCurrent(epoch)) return;

                var detected = response.Language;
                // The card's language label changes only when the service reports a detected
                // language whose base differs from the requested one.
                if (detected is { Length: > 0 } &&
                    BaseLanguage(detected) != BaseLanguage(language))
                    card.SetLanguage(LanguageName(detected), detected);

                var result = TranscriptionValidator.CleanTransformOutput((response.Text ?? "").Trim());
                // An empty result is shown as an error rather than an empty translation. So is one
                // the validator flags as not authorized or fabricated.
                if (result.Length == 0 ||
                    TranscriptionValidator.ValidateTransform(text, result, preserveShape: true)
                        is ValidationResult.NotAuthorized or ValidationResult.FabricatedContent)
                {
                    card.ShowError("Couldn't translate that — try again.");
                    return;
                }

                card.ShowTranslation(result);
            }
            catch (ApiException api) when (api.StatusCode is 402 or 429)
            {
                // Errors are shown only if this request is still current, so a late failure can't
                // replace a newer translation.
                if (card.IsCurrent(epoch))
                    card.ShowError(api.LimitMessage ?? "Free limit reached — upgrade in DicText.");
            }
            catch (ApiException api) when (api.IsAuthError)
            {
                if (card.IsCurrent(epoch))
                    card.ShowError("Please sign in again in DicText.");
            }
            catch (Exception ex)
            {
                Diag.Log($"[bubble] translation into the card FAILED: {ex.GetType().Name}: {ex.Message}");
                if (card.IsCurrent(epoch))
                    card.ShowError("Couldn't translate that — check your connection and try again.");
            }
        }
        #endregion

        public void Dispose()
        {
            // Disposing only stops the helper, so the disposal work is whatever Stop does.
            Stop();
        }

        #region Selection badge and automatic probes
        private readonly record struct WritingSurfaceDecision(
            WritingSurfaceAccess Access, string Reason, string MuteKey)
        {
            /// <summary>
            /// Any access other than Blocked still allows selection actions. The badge needs the
            /// stricter BadgeAllowed.
            /// </summary>
            public bool AllowsSelection => Access != WritingSurfaceAccess.Blocked;
            public bool AllowsBadge => Access == WritingSurfaceAccess.BadgeAllowed;
        }
        #endregion
    }
}
