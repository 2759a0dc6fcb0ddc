/*
 * Builds and runs an in-world picture chooser for one painting. On the first Open it clones the
 * game's island-choice panel background, button and title text into a paper page. The page has a
 * 20-cell grid, a search field, fit-mode buttons and border swatches. The grid lists configured
 * root folders, then subfolders and pictures from PictureLibrary, filtered by a typed query and
 * split into pages. Open parents the page to the camera or the observer mirror, sizes it to the
 * view and takes player control away; Close gives control back. Every state change ends in
 * Refresh, the single redraw, and Update polls typing, the scroll wheel and still-loading
 * thumbnails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CustomPaintings
{
    /// <summary>
    /// A 5 by 4 listing of PNG and JPG pictures using a panel copied from Sailwind's own
    /// island menu. No Unity text controls are created; every visible word is part
    /// of a native TextMesh.
    /// </summary>
    sealed class PicturePicker : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for the text scale that SetText computes, so short labels on wide buttons do
        /// not grow past this size.
        /// </summary>
        const float MaxButtonText = 0.0125f;
        /// <summary>
        /// Build places cell i in column i % Columns and row RowY[i / Columns], so Columns times
        /// Rows must equal PerPage and RowY needs Rows entries.
        /// </summary>
        const int Columns = 5, Rows = 4, PerPage = 20;
        /// <summary>
        /// Horizontal spacing between columns; with five columns the x positions run from -2 to 2.
        /// </summary>
        const float CellPitch = 1f;
        /// <summary>
        /// Box each thumbnail is fitted into with its aspect kept; it is also the size of a folder
        /// button.
        /// </summary>
        const float ThumbWidth = 0.88f, ThumbHeight = 0.44f;
        /// <summary>
        /// Paper size in page units; Build stretches the cloned panel background mesh to these
        /// dimensions.
        /// </summary>
        const float PaperWidth = 6.2f, PaperHeight = 4.4f;
        /// <summary>
        /// Open turns this share of the visible height into a page scale; the width-based scale is
        /// computed too, and the smaller of the two wins.
        /// </summary>
        const float PaperScreenHeight = 1.07f;
        const float PaperScreenWidth = 1.05f;
        /// <summary>
        /// Depth used only to work out how much height the camera sees, through its vertical field
        /// of view.
        /// </summary>
        const float PageDistance = 2.5f;

        /// <summary>
        /// Row centres from top to bottom, 0.62 apart.
        /// </summary>
        static readonly float[] RowY = { 0.86f, 0.24f, -0.38f, -1.00f };
        static readonly Color Ink = new Color(0.06f, 0.035f, 0.02f, 1f);
        static readonly Color MutedInk = new Color(0.27f, 0.21f, 0.17f, 1f);
        static readonly Color MarkInk = new Color(0.45f, 0.08f, 0.03f, 1f);
        static readonly Color Placeholder = new Color(0.85f, 0.8f, 0.7f, 1f);
        /// <summary>
        /// Looked up by name with Harmony's AccessTools; if it resolves to null, Build treats the
        /// panel as missing and throws.
        /// </summary>
        static readonly FieldInfo ChoiceUiField =
            AccessTools.Field(typeof(StartMenu), "chooseIslandUI");
        /// <summary>
        /// Border colours as hex strings. Refresh enlarges the swatch whose string equals the
        /// background exactly, so a background written in other letter case marks none.
        /// </summary>
        static readonly string[] Swatches =
        {
            "#000000", "#FFFFFF", "#E8DCC0", "#7A7A7A",
            "#2B2B2B", "#1F2F4A", "#5A1E1E", "#3E2A1A"
        };

        /// <summary>
        /// One grid slot. The Folder button and the Thumb quad sit at the same spot, and Refresh
        /// keeps at most one of them active.
        /// </summary>
        sealed class Cell
        {
            public MenuButton Folder;
            public MenuButton Thumb;
            public Material ThumbMaterial;
            public TextMesh Caption;
            public TextMesh Status;
            /// <summary>
            /// Entry is meaningful only while HasEntry is true; OnCell checks that first.
            /// </summary>
            public LibraryEntry Entry;
            public bool HasEntry;
            /// <summary>
            /// While set, Update calls ShowThumbnail every frame until the image arrives or is
            /// reported unreadable.
            /// </summary>
            public bool WaitingForThumbnail;
        }

        /// <summary>
        /// Set in Awake, so it refers to the most recently woken picker.
        /// </summary>
        internal static PicturePicker Instance { get; private set; }
        /// <summary>
        /// The component's enabled flag doubles as the open state, which also means Update runs
        /// only while the menu is open.
        /// </summary>
        public bool IsOpen => enabled;
        public bool SearchFocused => enabled && searchFocused;

        GameObject holder;
        Transform root;
        GameObject buttonTemplate;
        TextMesh titleTemplate;
        TextMesh fontTemplate;
        Camera uiCamera;
        Shader flatShader;
        Material flatFallback;
        TextMesh pathText, pageText, messageText, borderLabel;
        MenuButton backButton, searchButton, clearButton, previousButton, nextButton;
        MenuButton[] modeButtons, swatchButtons;
        /// <summary>
        /// Materials created by Flat; OnDestroy destroys them along with the holder.
        /// </summary>
        readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// Width given to Button for each button, read by SetText to size its text.
        /// </summary>
        readonly Dictionary<MenuButton, float> buttonWidths = new Dictionary<MenuButton, float>();
        readonly Cell[] cells = new Cell[PerPage];
        PaintingPicture target;
        /// <summary>
        /// Configured root folders. A rootIndex of -1 means the grid shows the roots themselves
        /// rather than a folder's contents.
        /// </summary>
        List<string> roots = new List<string>();
        int rootIndex = -1;
        /// <summary>
        /// Folder currently listed; null while at the top.
        /// </summary>
        string folder;
        /// <summary>
        /// listing holds every entry of the current level, and shown is the subset matching the
        /// query that pages index into.
        /// </summary>
        List<LibraryEntry> listing = new List<LibraryEntry>(), shown = new List<LibraryEntry>();
        /// <summary>
        /// problem holds the reason PictureLibrary.List gave for a failed listing; Refresh shows it
        /// when nothing can be listed.
        /// </summary>
        string query = "", problem;
        bool searchFocused;
        int page;
        FitMode mode;
        string background;
        /// <summary>
        /// Reused each Refresh to collect the paths whose thumbnails are still needed.
        /// </summary>
        readonly List<string> wanted = new List<string>();

        void Awake()
        {
            Instance = this;
            // Starts disabled so Update does nothing until Open.
            enabled = false;
        }

        public void Open(PaintingPicture painting)
        {
            // Building happens once; if it fails, the error has been logged and the menu simply
            // does not open.
            if (!EnsureBuilt())
            {
                return;
            }
            target = painting;
            mode = painting.Mode;
            background = painting.Background;
            // The folder setting is parsed again on each Open. If it changed since the last time,
            // browsing restarts at the root list.
            List<string> list = PictureLibrary.ParseFolders(Plugin.PictureFolders);
            if (!SameFolders(list, roots))
            {
                roots = list;
                rootIndex = -1;
                folder = null;
                page = 0;
            }
            // A remembered folder that no longer exists, or lies outside its root, falls back to
            // that root.
            if (rootIndex >= 0 && !Inside(folder, roots[rootIndex]))
            {
                folder = roots[rootIndex];
            }
            query = "";
            searchFocused = false;
            // keepPage is true, so reopening the menu returns to the same page; Filter clamps it
            // if the folder shrank.
            LoadListing(true);

            // In VR look the page hangs off the observer mirror; otherwise it hangs off the main
            // camera and sits 1.1 lower. With neither available, the holder has no parent.
            bool useMirror = Settings.VRLookEnabled && Refs.observerMirror != null;
            Transform reference = useMirror
                ? Refs.observerMirror.transform
                : (Camera.main != null ? Camera.main.transform : null);
            holder.transform.SetParent(reference, false);
            holder.transform.localPosition = useMirror
                ? new Vector3(0f, 0f, 1.3f)
                : new Vector3(0f, -1.1f, 1.3f);
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one * 0.5f;

            root.localPosition = new Vector3(0f, useMirror ? 0f : 2.2f,
                2.4f);
            Camera view = uiCamera != null ? uiCamera : Camera.main;
            float verticalFov = view != null ? view.fieldOfView : 60f;
            float aspect = view != null ? view.aspect : 16f / 9f;
            // Height visible at PageDistance. For example, a 60 degree view gives 2 × 2.5 × tan
            // 30° ≈ 2.887.
            float viewHeight = 2f * PageDistance *
                Mathf.Tan(verticalFov * 0.5f * Mathf.Deg2Rad);
            // Continuing at 16:9: the height term gives 1.07 × 2.887 / 2.2 ≈ 1.404 and the width
            // term 1.05 × 2.887 × 1.778 / 3.1 ≈ 1.738, so the scale is 1.404 and height is the
            // limit.
            float paperScale = Mathf.Min(
                PaperScreenHeight * viewHeight / (PaperHeight / 2f),
                PaperScreenWidth * viewHeight * aspect / (PaperWidth / 2f));
            root.localScale = Vector3.one * paperScale;

            holder.SetActive(true);
            // Frees the cursor and stops player movement while the page is up; Close undoes both.
            MouseLook.ToggleMouseLookAndCursor(false);
            Refs.SetPlayerControl(false);

            // Sailwind turns mouse look back on for a frame when a panel closes,
            // and only leaves it disabled while this flag says the player has an
            // open settings/cabinet style panel. The same style panel also makes
            // StartMenu.Update return before its keyboard shortcut reads the mouse.
            GameState.wasInSettingsMenu = true;
            // Enabled last, so Update never sees a menu without a target and a built holder.
            enabled = true;
            Refresh();
        }

        public void Close()
        {
            // Repeated calls do nothing, which lets Update and the buttons call Close freely.
            if (!enabled)
            {
                return;
            }
            enabled = false;
            target = null;
            searchFocused = false;
            if (holder != null)
            {
                holder.SetActive(false);
            }
            // Asks the texture loader to drop the thumbnails it holds for this menu.
            PictureTextures.Instance?.ClearThumbnails();
            MouseLook.ToggleMouseLookAndCursor(true);
            Refs.SetPlayerControl(true);
            // The flag is cleared only at the end of the frame, so Sailwind's panel-closing
            // handling in this frame still sees a panel open.
            StartCoroutine(ClearSettingsFlag());
        }

        static IEnumerator ClearSettingsFlag()
        {
            yield return new WaitForEndOfFrame();
            GameState.wasInSettingsMenu = false;
        }

        /// <summary>
        /// Removes keyboard text focus without closing the picture menu.
        /// </summary>
        public void Blur()
        {
            searchFocused = false;
            Refresh();
        }

        void Update()
        {
            // Closes when the painting has been destroyed (Unity null), a load starts, or the
            // built page is gone.
            if (target == null || GameState.currentlyLoading || holder == null)
            {
                Close();
                return;
            }
            if (searchFocused)
            {
                ReadSearchInput();
            }
            // Wheel up moves back a page and wheel down forward, at most one page per frame.
            float wheel = Input.GetAxis("Mouse ScrollWheel");
            if (wheel > 0f)
            {
                ChangePage(-1);
            }
            else if (wheel < 0f)
            {
                ChangePage(1);
            }
            // Thumbnails that finish loading after the last redraw are shown here.
            foreach (Cell cell in cells)
            {
                if (cell.WaitingForThumbnail)
                {
                    ShowThumbnail(cell);
                }
            }
        }

        void ReadSearchInput()
        {
            // Snapshots, so the input step refilters and redraws only when something actually
            // changed.
            string before = query;
            bool focusBefore = searchFocused;
            // inputString holds the characters typed this frame. Backspace arrives as '\b' and
            // Enter as '\n' or '\r', and Enter ends typing.
            foreach (char c in Input.inputString)
            {
                if (c == '\b')
                {
                    if (query.Length > 0)
                    {
                        query = query.Substring(0, query.Length - 1);
                    }
                }
                else if (c == '\n' || c == '\r')
                {
                    searchFocused = false;
                }
                else if (!char.IsControl(c) && query.Length < 40)
                {
                    query += c;
                }
            }
            // Delete wipes the whole query in one keypress.
            if (Input.GetKeyDown(KeyCode.Delete))
            {
                query = "";
            }
            // A new query always restarts at the first page of the new matches.
            if (query != before)
            {
                page = 0;
                Filter();
            }
            if (query != before || searchFocused != focusBefore)
            {
                Refresh();
            }
        }

        /// <summary>
        /// At the top, the listing is built from the roots as folder entries; inside a root,
        /// PictureLibrary lists the folder and may set problem.
        /// </summary>
        void LoadListing(bool keepPage = false)
        {
            problem = null;
            if (rootIndex < 0)
            {
                listing = new List<LibraryEntry>();
                foreach (string root in roots)
                {
                    listing.Add(new LibraryEntry { Path = root, IsFolder = true });
                }
            }
            else
            {
                listing = PictureLibrary.List(folder, out problem);
            }
            if (!keepPage)
            {
                page = 0;
            }
            Filter();
        }

        void Filter()
        {
            shown = PictureLibrary.Filter(listing, query);
            // Keeps page inside the page count of the filtered entries after the list or query
            // changes.
            page = Mathf.Clamp(page, 0, PictureLibrary.PageCount(shown.Count, PerPage) - 1);
        }

        void Enter(LibraryEntry entry)
        {
            if (rootIndex < 0)
            {
                // Entering from the top records which root was chosen, found by its exact path
                // string.
                rootIndex = roots.IndexOf(entry.Path);
            }
            folder = entry.Path;
            query = "";
            searchFocused = false;
            LoadListing();
            Refresh();
        }

        void Back()
        {
            if (rootIndex < 0)
            {
                return;
            }
            // At the root itself Back returns to the root list. Deeper in, it goes to the parent
            // directory; the trailing separator is stripped first, so "C:\Pics\Cats\" becomes
            // "C:\Pics".
            if (SamePath(folder, roots[rootIndex]))
            {
                rootIndex = -1;
                folder = null;
            }
            else
            {
                folder = Path.GetDirectoryName(Normalize(folder));
            }
            query = "";
            searchFocused = false;
            LoadListing();
            Refresh();
        }

        bool AtTop => rootIndex < 0;
        static string Normalize(string path) => path?.TrimEnd('\\', '/');
        static bool SamePath(string a, string b) =>
            string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Path-prefix test ignoring letter case. The folder must also still exist on disk.
        /// </summary>
        static bool Inside(string path, string rootPath) =>
            path != null && Directory.Exists(path) &&
            Normalize(path).StartsWith(Normalize(rootPath), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ordinal and order-sensitive: reordering the configured folders counts as a change and
        /// resets browsing.
        /// </summary>
        static bool SameFolders(List<string> a, List<string> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the header from the root's own name plus the folders below it. For example, root
        /// "D:\Art" with folder "D:\Art\Sea\Ships" gives "Art / Sea / Ships"; a drive root such as
        /// "D:\" has no file name, so "D:" is used.
        /// </summary>
        string PathLabel()
        {
            if (rootIndex < 0)
            {
                return "Picture folders";
            }
            string top = Normalize(roots[rootIndex]);
            string label = Path.GetFileName(top);
            if (string.IsNullOrEmpty(label))
            {
                label = top;
            }
            string current = Normalize(folder);
            string below = current.Length > top.Length
                ? current.Substring(top.Length).Trim('\\', '/')
                : "";
            if (below.Length == 0)
            {
                return label;
            }
            return label + " / " + string.Join(" / ",
                below.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Clamped to the page range, and no redraw happens when the page would not change.
        /// </summary>
        void ChangePage(int direction)
        {
            int next = Mathf.Clamp(page + direction, 0,
                PictureLibrary.PageCount(shown.Count, PerPage) - 1);
            if (next == page)
            {
                return;
            }
            page = next;
            Refresh();
        }

        void OnCell(int index)
        {
            Cell cell = cells[index];
            // Clicks on empty slots are ignored.
            if (target == null || !cell.HasEntry)
            {
                return;
            }
            searchFocused = false;
            if (cell.Entry.IsFolder)
            {
                Enter(cell.Entry);
                return;
            }
            // Hands the choice, along with the current mode and border, to the painting, then
            // closes.
            target.Choose(cell.Entry.Path, mode, background);
            Close();
        }

        /// <summary>
        /// Mode and border changes reach the painting at once as a preview, without closing the
        /// menu.
        /// </summary>
        void SetMode(FitMode next)
        {
            mode = next;
            target.SetFit(mode, background);
            Refresh();
        }

        void SetBackground(string color)
        {
            background = color;
            target.SetFit(mode, background);
            Refresh();
        }

        /// <summary>
        /// The single redraw: header, search field, message, the 20 cells, paging, mode highlight
        /// and swatches are all set from the current state.
        /// </summary>
        void Refresh()
        {
            if (holder == null || target == null)
            {
                return;
            }
            pathText.text = Trim(PathLabel(), 70);
            SetVisible(backButton, !AtTop);
            // While typing, the query shows with a "_" cursor. An empty, unfocused field shows the
            // hint in muted ink.
            SetText(searchButton, searchFocused ? query + "_"
                : query.Length > 0 ? query : "Search this folder", searchFocused || query.Length > 0 ? Ink : MutedInk);
            SetVisible(clearButton, query.Length > 0);

            string message = null;
            // Precedence: no configured roots first; then, when nothing is shown, the listing
            // problem, a no-match note or an empty-folder note. Any message hides the whole grid.
            if (roots.Count == 0)
            {
                message = "Add picture folders to the Picture folders setting\nin the config file or Configuration Manager.";
            }
            else if (shown.Count == 0)
            {
                message = problem ?? (query.Length > 0
                    ? "Nothing here matches \"" + query + "\"."
                    : "No folders or PNG or JPG pictures here.");
            }
            messageText.text = message ?? "";
            wanted.Clear();
            for (int i = 0; i < PerPage; i++)
            {
                // Page 2 (third page) covers entries 40 to 59.
                int entryIndex = page * PerPage + i;
                Cell cell = cells[i];
                cell.HasEntry = message == null && entryIndex < shown.Count;
                // Cleared here; ShowThumbnail sets it again if the image is still pending.
                cell.WaitingForThumbnail = false;
                if (!cell.HasEntry)
                {
                    SetVisible(cell.Folder, false);
                    cell.Thumb.gameObject.SetActive(false);
                    cell.Caption.text = cell.Status.text = "";
                    continue;
                }
                cell.Entry = shown[entryIndex];
                if (cell.Entry.IsFolder)
                {
                    SetVisible(cell.Folder, true);
                    cell.Thumb.gameObject.SetActive(false);
                    // Folder names wrap to at most three lines of 13 characters on the button.
                    SetText(cell.Folder, Wrap(cell.Entry.Name, 13, 3), Ink);
                    cell.Caption.text = "folder";
                    cell.Caption.color = MutedInk;
                    cell.Status.text = "";
                    continue;
                }
                SetVisible(cell.Folder, false);
                cell.Caption.text = Trim(cell.Entry.Name, 22);
                // The picture the painting currently shows is captioned in the mark colour.
                cell.Caption.color = SamePath(cell.Entry.Path, target.Path) ? MarkInk : Ink;
                ShowThumbnail(cell);
                if (cell.WaitingForThumbnail)
                {
                    wanted.Add(cell.Entry.Path);
                }
            }
            // Tells the loader which paths this page still needs.
            PictureTextures.Instance?.WantThumbnails(wanted);

            int pages = PictureLibrary.PageCount(shown.Count, PerPage);
            // The page counter appears only when there is more than one page.
            pageText.text = message == null && pages > 1
                ? "Page " + (page + 1) + " of " + pages : "";
            SetVisible(previousButton, message == null && page > 0);
            SetVisible(nextButton, message == null && page < pages - 1);
            for (int i = 0; i < modeButtons.Length; i++)
            {
                // Button i stands for FitMode value i, matching how Build created them.
                SetText(modeButtons[i], ((FitMode)i).ToString(),
                    i == (int)mode ? MarkInk : Ink);
            }
            // Border swatches and their label appear only in Fit mode.
            bool fit = mode == FitMode.Fit;
            borderLabel.text = fit ? "Border" : "";
            for (int i = 0; i < swatchButtons.Length; i++)
            {
                swatchButtons[i].gameObject.SetActive(fit);
                float size = Swatches[i] == background ? 0.22f : 0.17f;
                swatchButtons[i].transform.localScale = new Vector3(size, size, 1f);
            }
        }

        void ShowThumbnail(Cell cell)
        {
            PictureTextures textures = PictureTextures.Instance;
            Texture2D thumbnail = textures?.Thumbnail(cell.Entry.Path);
            if (thumbnail != null)
            {
                cell.ThumbMaterial.mainTexture = thumbnail;
                cell.ThumbMaterial.color = Color.white;
                // Fits inside the box with the aspect kept. A 1600 by 900 image gives aspect
                // 1.778, so width 0.88 needs height 0.495; that exceeds 0.44, so height becomes
                // 0.44 and width 0.782.
                float aspect = (float)thumbnail.width / thumbnail.height;
                float width = ThumbWidth, height = ThumbWidth / aspect;
                if (height > ThumbHeight)
                {
                    height = ThumbHeight;
                    width = ThumbHeight * aspect;
                }
                cell.Thumb.transform.localScale = new Vector3(width, height, 1f);
                cell.Thumb.gameObject.SetActive(true);
                cell.Status.text = "";
                cell.WaitingForThumbnail = false;
                return;
            }
            // Without an image, a smaller placeholder shows. An unreadable file shows "can't read"
            // and stops the retries; otherwise "loading" keeps Update polling.
            bool failed = textures != null && textures.ThumbnailFailed(cell.Entry.Path);
            cell.ThumbMaterial.mainTexture = Texture2D.whiteTexture;
            cell.ThumbMaterial.color = Placeholder;
            cell.Thumb.transform.localScale = new Vector3(
                ThumbWidth * 0.8f, ThumbHeight * 0.8f, 1f);
            cell.Thumb.gameObject.SetActive(true);
            cell.Status.text = failed ? "can't read" : "loading";
            cell.WaitingForThumbnail = !failed;
        }

        static string Trim(string value, int maximum)
        {
            // Cuts to maximum characters including the "...", so a 25-character name at 22 becomes
            // 19 characters plus "...".
            return value.Length <= maximum ? value : value.Substring(0, maximum - 3) + "...";
        }

        // Breaks a name on an existing space when there is one, without adding any
        // hyphens.
        static string Wrap(string value, int width, int lines)
        {
            // For example, "Summer Harbour Views" at width 13 breaks at the space at index 6,
            // leaving "Harbour Views", which fits, so the result is "Summer" and "Harbour Views"
            // on two lines.
            List<string> result = new List<string>();
            string remaining = value;
            while (remaining.Length > 0 && result.Count < lines)
            {
                if (remaining.Length <= width)
                {
                    result.Add(remaining);
                    remaining = "";
                    break;
                }
                int wordBreak = remaining.LastIndexOf(' ', width);
                // With no space before the width (or only one at the start), the name is cut hard
                // at the width.
                if (wordBreak <= 0)
                {
                    wordBreak = width;
                }
                result.Add(remaining.Substring(0, wordBreak).TrimEnd());
                remaining = remaining.Substring(wordBreak).TrimStart();
            }
            // Text left after the last allowed line is added to that line, which is then shortened
            // to the width with "...".
            if (remaining.Length > 0)
            {
                result[result.Count - 1] = Trim(result[result.Count - 1] + " " + remaining, width);
            }
            return string.Join("\n", result.ToArray());
        }

        bool EnsureBuilt()
        {
            if (holder != null)
            {
                return true;
            }
            try
            {
                Build();
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Custom Paintings could not build its picture menu: " + exception);
                // A half-built page is destroyed and holder reset, so the next Open tries to build
                // again.
                if (holder != null)
                {
                    Destroy(holder);
                }
                holder = null;
                return false;
            }
        }

        void Build()
        {
            // Everything is cloned from the game's island-choice panel: its background for the
            // paper, its confirm button for every button, and its title text for every label.
            StartMenu owner = FindObjectOfType<StartMenu>();
            GameObject panel = owner != null
                ? ChoiceUiField?.GetValue(owner) as GameObject : null;
            if (panel == null)
            {
                throw new InvalidOperationException("Sailwind's menu panel was not found.");
            }
            Transform panelTransform = panel.transform;
            Transform buttonSource = panelTransform.Find("button confirm");
            TextMesh titleSource = panelTransform.Find("text title")?.GetComponent<TextMesh>();
            Transform background = panelTransform.Find("bg");
            fontTemplate = buttonSource != null
                ? buttonSource.Find("text")?.GetComponent<TextMesh>() : null;
            if (buttonSource == null || titleSource == null || background == null ||
                fontTemplate == null)
            {
                throw new InvalidOperationException("Sailwind's menu button, text or panel templates were not found.");
            }
            buttonTemplate = buttonSource.gameObject;
            titleTemplate = titleSource;
            uiCamera = GameObject.Find("UI camera")?.GetComponent<Camera>();
            // Flat quads use Sprites/Default when it is found, otherwise a copy of the panel
            // background's material.
            flatShader = Shader.Find("Sprites/Default");
            flatFallback = background.GetComponent<Renderer>()?.sharedMaterial;

            holder = new GameObject("Custom Paintings picture menu");
            // Built inactive; Open activates it after positioning.
            holder.SetActive(false);
            holder.layer = panel.layer;
            root = new GameObject("page").transform;
            root.gameObject.layer = panel.layer;
            root.SetParent(holder.transform, false);

            GameObject paper = UnityEngine.Object.Instantiate(background.gameObject, root, false);
            paper.name = "paper";
            // The paper sits at z 0.06, apart from the cards at 0.03.
            paper.transform.localPosition = new Vector3(0f, 0f, 0.06f);
            paper.transform.localRotation = background.localRotation;
            Mesh panelMesh = paper.GetComponent<MeshFilter>()?.sharedMesh;
            Vector3 panelSize = panelMesh != null ? panelMesh.bounds.size : Vector3.one;
            // The panel mesh's y and z extents are stretched to the paper size, with its rotation
            // copied; the 0.01 floor avoids division by zero for a flat axis.
            paper.transform.localScale = new Vector3(background.localScale.x,
                PaperWidth / Mathf.Max(0.01f, panelSize.y), PaperHeight / Mathf.Max(0.01f, panelSize.z));

            Label("Choose a Picture", 0f, 1.60f, 0.017f, Ink);
            pathText = Label("", 0f, 1.43f, 0.0095f, Ink);
            backButton = Button("Back", -2.25f, 1.27f, 0.50f, 0.17f, Back);
            searchButton = Button("Search this folder", 0.05f, 1.27f, 3.20f, 0.17f, delegate
            {
                searchFocused = true;
                Refresh();
            });
            clearButton = Button("Clear", 2.30f, 1.27f, 0.48f, 0.17f, delegate
            {
                query = "";
                page = 0;
                Filter();
                Refresh();
            });
            messageText = Label("", 0f, 0f, 0.010f, Ink);

            // Cell 7, for example, lands in column 2 (x = 0) and row 1 (y = 0.24).
            for (int i = 0; i < PerPage; i++)
            {
                float x = (i % Columns - 2) * CellPitch;
                float y = RowY[i / Columns];
                // Copied per iteration so each click handler keeps its own slot number.
                int index = i;
                Cell cell = new Cell();
                cell.Folder = Button("Folder", x, y, ThumbWidth, ThumbHeight, () => OnCell(index));
                cell.Thumb = Flat("thumbnail " + i, x, y, 0.03f, out cell.ThumbMaterial);
                cell.Thumb.Clicked = () => OnCell(index);
                // Captions sit just below the thumbnail box.
                cell.Caption = Label("", x, y - ThumbHeight * 0.5f - 0.075f, 0.0088f, Ink);
                cell.Status = Label("", x, y, 0.0085f, Ink);
                // Status text is nudged in z away from the placeholder it labels.
                cell.Status.transform.localPosition += new Vector3(0f, 0f, -0.01f);
                cells[i] = cell;
            }

            modeButtons = new MenuButton[3];
            float[] modeX = { -2.30f, -1.82f, -1.26f };
            float[] modeWidth = { ThumbHeight, ThumbHeight, 0.58f };
            for (int i = 0; i < modeButtons.Length; i++)
            {
                FitMode fitMode = (FitMode)i;
                modeButtons[i] = Button(fitMode.ToString(), modeX[i], -1.48f,
                    modeWidth[i], 0.15f, () => SetMode(fitMode));
            }
            borderLabel = Label("", -0.72f, -1.48f, 0.009f, Ink);
            swatchButtons = new MenuButton[Swatches.Length];
            for (int i = 0; i < Swatches.Length; i++)
            {
                string color = Swatches[i];
                Material material;
                // Swatches run rightwards from x = -0.38 in steps of 0.25.
                swatchButtons[i] = Flat("border " + color, -0.38f + i * 0.25f, -1.48f, 0.03f, out material);
                float red, green, blue;
                PictureFit.ParseColor(color, out red, out green, out blue);
                material.color = new Color(red, green, blue, 1f);
                swatchButtons[i].Clicked = () => SetBackground(color);
            }

            Button("Original Art", -2.15f, -1.72f, 0.78f, 0.17f, delegate
            {
                target.ChooseOriginal();
                Close();
            });
            previousButton = Button("<", -0.60f, -1.72f, 0.27f, 0.17f, () => ChangePage(-1));
            pageText = Label("", 0f, -1.72f, 0.0095f, Ink);
            nextButton = Button(">", 0.60f, -1.72f, 0.27f, 0.17f, () => ChangePage(1));
            Button("Close", 2.20f, -1.72f, 0.60f, 0.17f, Close);
        }

        TextMesh Label(string value, float x, float y, float scale, Color color)
        {
            // Clones the title text for placement, then takes the font, size and material from the
            // button text, so all labels share one look.
            GameObject copy = UnityEngine.Object.Instantiate(titleTemplate.gameObject, root, false);
            copy.name = "label";
            copy.transform.localPosition = new Vector3(x, y,
                titleTemplate.transform.localPosition.z);
            copy.transform.localRotation = titleTemplate.transform.localRotation;
            copy.transform.localScale = Vector3.one * scale;
            TextMesh mesh = copy.GetComponent<TextMesh>();
            mesh.font = fontTemplate.font;
            mesh.fontStyle = fontTemplate.fontStyle;
            mesh.fontSize = fontTemplate.fontSize;
            mesh.characterSize = fontTemplate.characterSize;
            mesh.GetComponent<Renderer>().sharedMaterial =
                fontTemplate.GetComponent<Renderer>().sharedMaterial;
            mesh.anchor = TextAnchor.MiddleCenter;
            mesh.alignment = TextAlignment.Center;
            mesh.color = color;
            mesh.text = value;
            return mesh;
        }

        MenuButton Button(string label, float x, float y, float width, float height, Action onClick)
        {
            GameObject copy = UnityEngine.Object.Instantiate(buttonTemplate, root, false);
            copy.name = "button " + label;
            copy.transform.localPosition = new Vector3(x, y,
                buttonTemplate.transform.localPosition.z);
            copy.transform.localRotation = buttonTemplate.transform.localRotation;
            copy.transform.localScale = Vector3.one;
            // The game's own button script is removed right away so the clone does not act as the
            // island menu's button; its quad then carries a MenuButton instead.
            StartMenuButton source = copy.GetComponentInChildren<StartMenuButton>(true);
            if (source == null)
            {
                throw new InvalidOperationException("The cloned menu button has no pointer target.");
            }
            Transform quad = source.transform;
            UnityEngine.Object.DestroyImmediate(source);
            Mesh buttonMesh = quad.GetComponent<MeshFilter>()?.sharedMesh;
            Vector3 quadSize = buttonMesh != null ? buttonMesh.bounds.size : Vector3.one;
            // Scales the quad by its mesh bounds so it ends up exactly width by height.
            quad.localScale = new Vector3(width / Mathf.Max(0.01f, quadSize.x),
                height / Mathf.Max(0.01f, quadSize.y), quad.localScale.z);
            // Only the first text object is kept visible; ButtonText later finds that same one
            // through the button's parent.
            TextMesh[] meshes = copy.GetComponentsInChildren<TextMesh>(true);
            for (int i = 1; i < meshes.Length; i++)
            {
                meshes[i].gameObject.SetActive(false);
            }
            MenuButton button = quad.gameObject.AddComponent<MenuButton>();
            // Pressing any button except the search field ends typing before its action runs.
            button.Clicked = () =>
            {
                if (button != searchButton)
                {
                    searchFocused = false;
                }
                onClick();
            };
            button.lookText = "";
            button.description = "";
            // Recorded before SetText, which needs the width to size the label.
            buttonWidths[button] = width;
            SetText(button, label, Ink);
            return button;
        }

        MenuButton Flat(string name, float x, float y, float z, out Material material)
        {
            // A bare unit quad with a 1 by 1 collider, so its clickable area follows whatever
            // scale Refresh or ShowThumbnail gives it.
            GameObject quad = new GameObject(name) { layer = root.gameObject.layer };
            quad.transform.SetParent(root, false);
            quad.transform.localPosition = new Vector3(x, y, z);
            MeshFilter filter = quad.AddComponent<MeshFilter>();
            filter.sharedMesh = Quad.Mesh;
            MeshRenderer renderer = quad.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Each card has its own material instance for thumbnails and selected states.
            material = flatShader != null ? new Material(flatShader) : new Material(flatFallback);
            material.mainTexture = Texture2D.whiteTexture;
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            ownedMaterials.Add(material);
            renderer.sharedMaterial = material;
            BoxCollider box = quad.AddComponent<BoxCollider>();
            box.size = new Vector3(1.0f, 1.0f, 0.02f);
            return quad.AddComponent<MenuButton>();
        }

        /// <summary>
        /// MenuButton sits on the quad, so its text is found from the quad's parent, the cloned
        /// button root.
        /// </summary>
        static TextMesh ButtonText(MenuButton button)
        {
            return button != null
                ? button.transform.parent.GetComponentInChildren<TextMesh>(true) : null;
        }

        void SetText(MenuButton button, string value, Color color)
        {
            TextMesh mesh = ButtonText(button);
            if (mesh == null)
            {
                return;
            }
            mesh.text = value;
            mesh.color = color;
            // Sizing uses the longest line of a multi-line label; starting at 1 avoids dividing by
            // zero on empty text.
            int longest = 1;
            foreach (string line in value.Split('\n'))
            {
                longest = Math.Max(longest, line.Length);
            }
            // Example: "Search this folder" at width 3.20 gives 3.2 × 0.85 / (3.85 × 18) ≈ 0.039,
            // so the 0.0125 cap applies.
            buttonWidths.TryGetValue(button, out float width);
            // 85% of the button's available content width, capped at the
            // largest button text size.
            mesh.transform.localScale = Vector3.one * Mathf.Min(
                MaxButtonText, width * 0.85f / (3.85f * longest));
        }

        /// <summary>
        /// Toggles the whole cloned button root so the quad and its text hide together.
        /// </summary>
        static void SetVisible(MenuButton button, bool visible)
        {
            if (button != null)
            {
                button.transform.parent.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Destroys the materials Flat created, then the page itself.
        /// </summary>
        void OnDestroy()
        {
            foreach (Material material in ownedMaterials)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
            if (holder != null)
            {
                Destroy(holder);
            }
        }
    }
}
