/*
 * Main window of a PDF reader and editor. PdfiumViewer renders and searches the open file,
 * PdfSharp rewrites pages and stamps overlays, and the pdftron SDK handles forms, annotations,
 * redaction and digital signatures once licensed. Page, form, annotation, redaction and stamp
 * operations each write a new file under the app-data temp folder and then reopen it, so
 * currentPath names the file being viewed; undo and redo reopen paths kept on two stacks. Items
 * from Add Text, Signature, Image, Text Field or Check Box stay movable controls over the renderer
 * until Save As bakes them in, one PdfSharp pass per item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using PdfiumViewer;
using pdftron;
using pdftron.Common;
using pdftron.PDF;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Action = System.Action;
using Color = System.Drawing.Color;
using Convert = System.Convert;
using Font = System.Drawing.Font;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;

namespace ClearPdf.Windows
{
    /// <summary>
    /// The form holds all viewer and edit state in its own fields. Its two WinForms timers tick on
    /// the UI thread, so the drag and fit handlers run in turn with the mouse, key and resize
    /// handlers and never alongside them.
    /// </summary>
    internal sealed class ClearPdfForm : Form
    {
        private readonly Panel commandBar;
        private readonly Panel contentPanel;
        private readonly Panel welcomePanel;
        private readonly Panel dropTargetPanel;
        private readonly Label welcomeTitleLabel;
        private readonly Label welcomeHintLabel;
        private readonly Label welcomePrivacyLabel;
        private readonly Button welcomeOpenButton;
        internal readonly PdfViewer pdfViewer;
        private readonly StatusStrip statusStrip;
        private readonly ToolStripStatusLabel statusLabel;
        private readonly Label brandLabel;
        internal readonly Button openButton;
        internal readonly Button newButton;
        internal readonly Button saveButton;
        private readonly Label editLabel;
        internal readonly Button styleButton;
        internal readonly Button textButton;
        internal readonly Button signButton;
        internal readonly Button imageButton;
        internal readonly Button textFieldButton;
        internal readonly Button checkBoxButton;
        internal readonly Button previousButton;
        private readonly Label pageLabel;
        internal readonly Button nextButton;
        internal readonly TextBox pageJumpBox;
        internal readonly Button pageJumpButton;
        internal readonly Button zoomOutButton;
        internal readonly Button zoomInButton;
        internal readonly Button fitWidthButton;
        internal readonly Button fitPageButton;
        internal readonly Button rotateButton;
        internal readonly Button printButton;
        internal readonly Button closeButton;
        private readonly Label searchLabel;
        internal readonly TextBox searchBox;
        internal readonly Button searchButton;
        internal readonly Button searchPreviousButton;
        internal readonly Button searchNextButton;
        /// <summary>
        /// PdfiumViewer document behind the viewer; null when nothing is open, which most commands
        /// check first. It is assigned only in OpenPdfPath and released only in
        /// CloseLoadedDocument.
        /// </summary>
        private PdfDocument currentDocument;
        /// <summary>
        /// Cached result of the last search. Null means the next Find runs a fresh search; the
        /// search box's TextChanged handler resets it whenever the query is edited.
        /// </summary>
        private PdfMatches currentMatches;
        /// <summary>
        /// Index into currentMatches; -1 before the first step, so the first forward step lands on
        /// index 0 and the first backward step wraps to the last match.
        /// </summary>
        private int currentMatchIndex = -1;
        /// <summary>
        /// One-based page that the toolbar treats as current. It is read through CurrentPage, which
        /// clamps it, and is updated by GoToPage, Search and renderer scrolling.
        /// </summary>
        private int activePage;
        /// <summary>
        /// Query that produced currentMatches; compared ordinally, so a change in letter case alone
        /// counts as a new query and triggers a new search.
        /// </summary>
        private string currentSearchQuery = "";
        /// <summary>
        /// Path of the file the viewer has open, or empty when nothing is open. Page and advanced
        /// operations read this file on disk as their source, not the in-memory document.
        /// </summary>
        private string currentPath = "";
        /// <summary>
        /// PDF path taken from the launch arguments; the constructor only stores it, and the Load
        /// handler opens it.
        /// </summary>
        private string pendingOpenPath = "";
        /// <summary>
        /// Zoom factor the +/- buttons step from. It is reset to 1.0 on open and refreshed from the
        /// renderer whenever a fit mode is applied.
        /// </summary>
        private double customZoom = 1.0;
        /// <summary>
        /// True while the window picks between fit-width and fit-page by itself on resize. Manual
        /// zoom or either fit button turns it off; opening a file turns it back on.
        /// </summary>
        private bool automaticFitMode = true;
        /// <summary>
        /// Click-to-place state: while this is not None, a left click on a page stamps
        /// pendingEditText at that spot through HandlePdfMouseClick.
        /// </summary>
        private PendingEditMode pendingEditMode;
        private string pendingEditText = "";
        /// <summary>
        /// Step in the 0..7 cycle that staggers where new items appear, so several added in a row
        /// do not land on top of each other.
        /// </summary>
        private int editPlacementOffset;
        /// <summary>
        /// Default style for newly added items, changed through ChooseEditStyle.
        /// </summary>
        private string editFontFamily = "Segoe UI";
        private double editFontSize = 12;
        private Color editColor = Color.FromArgb(24, 31, 36);
        /// <summary>
        /// Item control being dragged, or null when no drag is active; the drag handlers and the
        /// polling timer all share it.
        /// </summary>
        private Control draggingEditControl;
        /// <summary>
        /// Pointer position within the dragged item when the press happened, in the item's client
        /// coordinates; subtracted from the pointer position while dragging.
        /// </summary>
        private Point draggingEditOrigin;
        /// <summary>
        /// Item that Delete, Grow, Shrink and Style act on; set on add and on each press that
        /// starts a drag.
        /// </summary>
        private EditablePdfItem selectedEditableItem;
        /// <summary>
        /// Placed overlays in the order they were added. BakeEditableItemsToTemporaryPdf stamps
        /// them in this order, and BeginRendererEditableDrag hit-tests them from the end.
        /// </summary>
        internal readonly List<EditablePdfItem> editableItems = new List<EditablePdfItem>();
        /// <summary>
        /// Earlier working-file paths for undo; each entry is a file that was shown before a page
        /// or advanced operation replaced it.
        /// </summary>
        private readonly Stack<string> undoDocumentPaths = new Stack<string>();
        /// <summary>
        /// Paths undone and available for redo; emptied by any new recorded change and by Save As.
        /// </summary>
        private readonly Stack<string> redoDocumentPaths = new Stack<string>();
        /// <summary>
        /// Debounce timer for automatic fit after resizes.
        /// </summary>
        private readonly Timer autoFitTimer;
        /// <summary>
        /// Polling timer that keeps a drag following the pointer and ends it when the button is
        /// released.
        /// </summary>
        private readonly Timer editDragTimer;

        /// <summary>
        /// Builds the whole UI in code: menu, command bar, status strip, then the content panel
        /// holding the viewer and, in front of it, the welcome panel. A PDF path from args is only
        /// stored here; the Load handler opens it once the window exists.
        /// </summary>
        public ClearPdfForm(string[] args)
        {
            Text = "Clear PDF";
            MinimumSize = new Size(1040, 700);
            // Open the Windows editor maximized by default, while keeping a
            // reasonable restored-size fallback if the user leaves maximized mode.
            Width = 1280;
            Height = 820;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            KeyPreview = true;
            BackColor = Color.FromArgb(244, 246, 248);
            // ResolveLaunchPdf returns an empty string unless the first argument is an existing
            // .pdf file, so a bad argument just leaves the welcome panel showing.
            pendingOpenPath = ResolveLaunchPdf(args);

            MenuStrip menu = BuildMenu();
            menu.Dock = DockStyle.Top;
            MainMenuStrip = menu;
            Controls.Add(menu);

            // The 64-pixel height is only a starting value; LayoutCommandBar resets it to fit
            // however many rows the controls wrap into.
            commandBar = new Panel
            {
                BackColor = Color.White,
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(14, 10, 14, 10),
            };
            // Draws a one-pixel divider along the bottom edge, since the panel has no border of
            // its own.
            commandBar.Paint += PaintCommandBarBottomBorder;
            // Re-flowing the controls can change the bar's height, and the content panel is
            // positioned by hand below it, so both layouts run on every resize of the bar.
            commandBar.Resize += delegate
            {
                LayoutCommandBar();
                LayoutContentPanel();
            };

            brandLabel = CreateLabel("Clear PDF", 14, FontStyle.Bold, Color.FromArgb(24, 31, 36), ContentAlignment.MiddleLeft);
            commandBar.Controls.Add(brandLabel);

            // CreateCommandButton wires the click straight to the given method; the true flag
            // selects the blue primary style used for Open, Add Text and Signature.
            openButton = CreateCommandButton("Open", true, OpenPdfDialog);
            commandBar.Controls.Add(openButton);
            newButton = CreateCommandButton("New", false, CreateBlankPdf);
            commandBar.Controls.Add(newButton);
            saveButton = CreateCommandButton("Save", false, SaveCurrentPdf);
            commandBar.Controls.Add(saveButton);
            editLabel = CreateLabel("Edit", 9, FontStyle.Bold, Color.FromArgb(78, 87, 95), ContentAlignment.MiddleLeft);
            commandBar.Controls.Add(editLabel);
            styleButton = CreateCommandButton("Style", false, ChooseEditStyle);
            commandBar.Controls.Add(styleButton);
            textButton = CreateCommandButton("Add Text", true, BeginAddText);
            commandBar.Controls.Add(textButton);
            signButton = CreateCommandButton("Signature", true, BeginAddSignature);
            commandBar.Controls.Add(signButton);
            imageButton = CreateCommandButton("Image", false, BeginAddImage);
            commandBar.Controls.Add(imageButton);
            textFieldButton = CreateCommandButton("Text Field", false, AddTextField);
            commandBar.Controls.Add(textFieldButton);
            checkBoxButton = CreateCommandButton("Check Box", false, AddCheckBox);
            commandBar.Controls.Add(checkBoxButton);

            // Prev and Next pass CurrentPage minus or plus one; GoToPage clamps, so Prev on page 1
            // stays on page 1 and Next on the last page stays there.
            previousButton = CreateCommandButton("Prev", false, () => GoToPage(CurrentPage - 1));
            commandBar.Controls.Add(previousButton);
            pageLabel = CreateLabel("- / -", 9, FontStyle.Bold, Color.FromArgb(78, 87, 95), ContentAlignment.MiddleCenter);
            commandBar.Controls.Add(pageLabel);
            nextButton = CreateCommandButton("Next", false, () => GoToPage(CurrentPage + 1));
            commandBar.Controls.Add(nextButton);

            pageJumpBox = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9F),
                Enabled = false,
            };
            // Enter jumps to the typed page; SuppressKeyPress keeps the key from reaching the text
            // box as a character.
            pageJumpBox.KeyDown += delegate(object sender, KeyEventArgs eventArgs)
            {
                if (eventArgs.KeyCode == Keys.Enter)
                {
                    eventArgs.SuppressKeyPress = true;
                    GoToTypedPage();
                }
            };
            // Re-evaluates whether Go may be enabled for the number now typed, through
            // IsTypedPageValid.
            pageJumpBox.TextChanged += delegate { UpdateControls(); };
            commandBar.Controls.Add(pageJumpBox);
            pageJumpButton = CreateCommandButton("Go", false, GoToTypedPage);
            commandBar.Controls.Add(pageJumpButton);

            zoomOutButton = CreateCommandButton("-", false, ZoomOut);
            commandBar.Controls.Add(zoomOutButton);
            zoomInButton = CreateCommandButton("+", false, ZoomIn);
            commandBar.Controls.Add(zoomInButton);
            // The false argument turns automatic fit off, so later window resizes no longer switch
            // the mode on their own.
            fitWidthButton = CreateCommandButton("Fit Width", false, () => SetZoomMode(PdfViewerZoomMode.FitWidth, false));
            commandBar.Controls.Add(fitWidthButton);
            fitPageButton = CreateCommandButton("Fit Page", false, () => SetZoomMode(PdfViewerZoomMode.FitBest, false));
            commandBar.Controls.Add(fitPageButton);
            rotateButton = CreateCommandButton("Rotate", false, RotateRight);
            commandBar.Controls.Add(rotateButton);
            printButton = CreateCommandButton("Print", false, PrintCurrentPdf);
            commandBar.Controls.Add(printButton);
            closeButton = CreateCommandButton("Close", false, CloseDocument);
            commandBar.Controls.Add(closeButton);

            searchLabel = CreateLabel("Find", 9, FontStyle.Regular, Color.FromArgb(91, 101, 111), ContentAlignment.MiddleLeft);
            commandBar.Controls.Add(searchLabel);
            searchBox = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9F),
                Enabled = false,
            };
            // Enter runs a Find. With an unchanged query and cached matches this steps to the next
            // match rather than restarting at the first one.
            searchBox.KeyDown += delegate(object sender, KeyEventArgs eventArgs)
            {
                if (eventArgs.KeyCode == Keys.Enter)
                {
                    eventArgs.SuppressKeyPress = true;
                    Search("first");
                }
            };
            // Any edit to the query drops the cached matches and index, so the next Find searches
            // again; the old highlight markers stay on the pages until that search clears them.
            searchBox.TextChanged += delegate
            {
                currentMatches = null;
                currentMatchIndex = -1;
                currentSearchQuery = "";
                UpdateControls();
            };
            commandBar.Controls.Add(searchBox);
            searchButton = CreateCommandButton("Find", false, () => Search("first"));
            commandBar.Controls.Add(searchButton);
            searchPreviousButton = CreateCommandButton("Prev", false, () => Search("previous"));
            commandBar.Controls.Add(searchPreviousButton);
            searchNextButton = CreateCommandButton("Next", false, () => Search("next"));
            commandBar.Controls.Add(searchNextButton);
            Controls.Add(commandBar);

            statusStrip = new StatusStrip
            {
                BackColor = Color.White,
                Dock = DockStyle.Bottom,
                RenderMode = ToolStripRenderMode.System,
            };
            statusLabel = new ToolStripStatusLabel("Ready");
            statusStrip.Items.Add(statusLabel);
            Controls.Add(statusStrip);

            // Anchored, not docked: LayoutContentPanel sets its bounds explicitly each time the
            // form or command bar resizes, placing it between the command bar and the status
            // strip.
            contentPanel = new Panel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(233, 238, 245),
            };
            Controls.Add(contentPanel);

            // The viewer's own toolbar and bookmarks are hidden; the command bar and menus drive
            // paging, zoom and search instead.
            pdfViewer = new PdfViewer
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(233, 238, 245),
                ShowToolbar = false,
                ShowBookmarks = false,
                ZoomMode = PdfViewerZoomMode.FitBest,
                AllowDrop = true,
            };
            // Scrolling changes which page the renderer reports, so activePage follows it and the
            // page label and buttons refresh.
            pdfViewer.Renderer.Scroll += delegate(object sender, ScrollEventArgs eventArgs)
            {
                SyncActivePageFromRenderer();
                UpdateControls();
            };
            pdfViewer.Renderer.ZoomChanged += delegate(object sender, EventArgs eventArgs) { UpdateControls(); };
            pdfViewer.Renderer.LinkClick += HandleLinkClick;
            // The renderer gets the mouse for the page area; these handlers implement
            // click-to-place stamping and dragging placed items by pressing on the page where an
            // item sits.
            pdfViewer.Renderer.MouseClick += HandlePdfMouseClick;
            pdfViewer.Renderer.MouseDown += BeginRendererEditableDrag;
            pdfViewer.Renderer.MouseMove += DragRendererEditableControl;
            pdfViewer.Renderer.MouseUp += EndRendererEditableDrag;
            // Drops are accepted on the renderer, the viewer, the welcome panel and the drop card,
            // and all of them are routed to the same two handlers.
            pdfViewer.Renderer.AllowDrop = true;
            pdfViewer.Renderer.DragEnter += HandleDragEnter;
            pdfViewer.Renderer.DragDrop += HandleDragDrop;
            // A viewer size change only schedules a fit decision; the debounce timer applies it
            // once resizing pauses.
            pdfViewer.Resize += delegate { ScheduleAutomaticFit(); };
            pdfViewer.DragEnter += HandleDragEnter;
            pdfViewer.DragDrop += HandleDragDrop;
            contentPanel.Controls.Add(pdfViewer);

            // Each resize restarts this 120 ms countdown, and the tick stops the timer before
            // applying the fit, so a burst of resize events leads to one fit change.
            autoFitTimer = new Timer
            {
                Interval = 120,
            };
            autoFitTimer.Tick += delegate
            {
                autoFitTimer.Stop();
                ApplyAutomaticFitMode();
            };

            // Every 15 ms during a drag this moves the item to Control.MousePosition, so it keeps
            // following even when move events go to another control, and ends the drag once the
            // left button is up.
            editDragTimer = new Timer
            {
                Interval = 15,
            };
            editDragTimer.Tick += delegate { ContinueTimedEditableDrag(); };

            // Covers the viewer until a document opens; OpenPdfPath hides it and CloseDocument
            // shows it again.
            welcomePanel = new Panel
            {
                AllowDrop = true,
                BackColor = Color.FromArgb(244, 246, 248),
                Dock = DockStyle.Fill,
                Padding = new Padding(72),
            };
            welcomePanel.DragEnter += HandleDragEnter;
            welcomePanel.DragDrop += HandleDragDrop;
            welcomePanel.Resize += delegate { LayoutWelcomePanel(); };

            // The central card of the welcome screen; LayoutWelcomePanel resets its size and
            // centers it.
            dropTargetPanel = new Panel
            {
                AllowDrop = true,
                BackColor = Color.White,
                Cursor = Cursors.Hand,
                Size = new Size(560, 300),
            };
            dropTargetPanel.Paint += PaintDropZone;
            // Clicking anywhere on the card, not only its button, opens the file dialog.
            dropTargetPanel.Click += delegate { OpenPdfDialog(); };
            dropTargetPanel.DragEnter += HandleDragEnter;
            dropTargetPanel.DragDrop += HandleDragDrop;
            welcomeTitleLabel = CreateLabel("Open a PDF", 22, FontStyle.Bold, Color.FromArgb(24, 31, 36), ContentAlignment.MiddleCenter);
            welcomeHintLabel = CreateLabel("Drop one PDF here or choose a file. Clear PDF opens only the selected document.", 10, FontStyle.Regular, Color.FromArgb(91, 101, 111), ContentAlignment.MiddleCenter);
            welcomeOpenButton = CreateCommandButton("Choose PDF", true, OpenPdfDialog);
            welcomePrivacyLabel = CreateLabel("No upload. No AI. No folder scan.", 8, FontStyle.Regular, Color.FromArgb(115, 124, 132), ContentAlignment.MiddleCenter);
            dropTargetPanel.Controls.Add(welcomeTitleLabel);
            dropTargetPanel.Controls.Add(welcomeHintLabel);
            dropTargetPanel.Controls.Add(welcomeOpenButton);
            dropTargetPanel.Controls.Add(welcomePrivacyLabel);
            dropTargetPanel.Resize += delegate { LayoutWelcomeText(); };
            welcomePanel.Controls.Add(dropTargetPanel);
            contentPanel.Controls.Add(welcomePanel);
            // Brought in front of the viewer so the empty renderer is hidden at start.
            welcomePanel.BringToFront();

            ApplyAccessibilityNames();
            // Starts with every document command disabled; OpenPdfPath enables them when a file
            // loads.
            SetDocumentControls(false);
            // A form resize moves the content panel and, when automatic fit is on, schedules a new
            // fit decision.
            Resize += delegate
            {
                LayoutContentPanel();
                ScheduleAutomaticFit();
            };
            Load += delegate
            {
                // Mono sizes the docked command bar only now, and sends it no Resize after that.
                LayoutCommandBar();
                // The file is opened only once the form is loading, so the sizes
                // DetermineAutomaticFitMode reads are those of the shown window.
                if (!string.IsNullOrEmpty(pendingOpenPath))
                {
                    OpenPdfPath(pendingOpenPath);
                }
            };
            // KeyPreview was set above, so this handler sees keys before the focused control does.
            KeyDown += HandleShortcut;

            // First layout pass with construction-time sizes; the Load handler lays the command
            // bar out again.
            LayoutCommandBar();
            LayoutContentPanel();
            LayoutWelcomePanel();
            LayoutWelcomeText();
        }

        /// <summary>
        /// One-based current page clamped into 1..PageCount, or 0 with no document. For a 5-page
        /// file, activePage 9 reads as 5 and activePage 0 reads as 1.
        /// </summary>
        private int CurrentPage
        {
            get { return currentDocument == null ? 0 : Math.Max(1, Math.Min(activePage, PageCount)); }
        }

        /// <summary>
        /// Page count of the loaded document, 0 when none is open.
        /// </summary>
        private int PageCount
        {
            get { return currentDocument == null ? 0 : currentDocument.PageCount; }
        }

        /// <summary>
        /// Menu entries call the same methods as the command bar and HandleShortcut, so each action
        /// has a single implementation. The shortcut keys set here for Ctrl+N, O, S, Z, Y, T and
        /// Ctrl+Shift+T are also handled in HandleShortcut.
        /// </summary>
        private MenuStrip BuildMenu()
        {
            MenuStrip menu = new MenuStrip
            {
                BackColor = Color.White,
                RenderMode = ToolStripRenderMode.System,
            };

            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("&New Blank PDF", null, delegate { CreateBlankPdf(); })
            {
                ShortcutKeys = Keys.Control | Keys.N,
            });
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Open PDF...", null, delegate { OpenPdfDialog(); })
            {
                ShortcutKeys = Keys.Control | Keys.O,
            });
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Save As...", null, delegate { SaveCurrentPdf(); })
            {
                ShortcutKeys = Keys.Control | Keys.S,
            });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, delegate { Close(); }));
            menu.Items.Add(fileMenu);

            ToolStripMenuItem editMenu = new ToolStripMenuItem("&Edit");
            editMenu.DropDownItems.Add(new ToolStripMenuItem("&Undo Document Change", null, delegate { UndoDocumentChange(); })
            {
                ShortcutKeys = Keys.Control | Keys.Z,
            });
            editMenu.DropDownItems.Add(new ToolStripMenuItem("&Redo Document Change", null, delegate { RedoDocumentChange(); })
            {
                ShortcutKeys = Keys.Control | Keys.Y,
            });
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add(new ToolStripMenuItem("&Style...", null, delegate { ChooseEditStyle(); }));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add(new ToolStripMenuItem("Add &Text...", null, delegate { BeginAddText(); })
            {
                ShortcutKeys = Keys.Control | Keys.T,
            });
            editMenu.DropDownItems.Add(new ToolStripMenuItem("Add &Signature Stamp...", null, delegate { BeginAddSignature(); })
            {
                ShortcutKeys = Keys.Control | Keys.Shift | Keys.T,
            });
            editMenu.DropDownItems.Add(new ToolStripMenuItem("Add &Image...", null, delegate { BeginAddImage(); }));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add(new ToolStripMenuItem("Add Text &Field", null, delegate { AddTextField(); }));
            editMenu.DropDownItems.Add(new ToolStripMenuItem("Add &Check Box", null, delegate { AddCheckBox(); }));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            // Del is only displayed; the Delete key itself is handled in HandleShortcut, which
            // skips it while a text box has focus.
            editMenu.DropDownItems.Add(new ToolStripMenuItem("&Delete Selected Created Object", null, delegate { DeleteSelectedEditableItem(); })
            {
                ShortcutKeyDisplayString = "Del",
            });
            // Grow and shrink scale by 1.12 and 0.88; these are not exact inverses, so growing
            // then shrinking leaves about 98.6% of the original size.
            editMenu.DropDownItems.Add(new ToolStripMenuItem("&Grow Selected Created Object", null, delegate { ScaleSelectedEditableItem(1.12); }));
            editMenu.DropDownItems.Add(new ToolStripMenuItem("S&hrink Selected Created Object", null, delegate { ScaleSelectedEditableItem(0.88); }));
            menu.Items.Add(editMenu);

            ToolStripMenuItem viewMenu = new ToolStripMenuItem("&View");
            viewMenu.DropDownItems.Add(new ToolStripMenuItem("Fit &Width", null, delegate { SetZoomMode(PdfViewerZoomMode.FitWidth, false); }));
            viewMenu.DropDownItems.Add(new ToolStripMenuItem("Fit &Page", null, delegate { SetZoomMode(PdfViewerZoomMode.FitBest, false); }));
            viewMenu.DropDownItems.Add(new ToolStripMenuItem("&Rotate Right", null, delegate { RotateRight(); }));
            menu.Items.Add(viewMenu);

            ToolStripMenuItem pagesMenu = new ToolStripMenuItem("&Pages");
            // Every Pages command rewrites the file into a temporary copy through
            // ApplyPageOperation, so each one can be undone.
            pagesMenu.DropDownItems.Add(new ToolStripMenuItem("&Insert Blank Page After Current", null, delegate { InsertBlankPageAfterCurrent(); }));
            pagesMenu.DropDownItems.Add(new ToolStripMenuItem("&Duplicate Current Page", null, delegate { DuplicateCurrentPage(); }));
            pagesMenu.DropDownItems.Add(new ToolStripMenuItem("&Delete Current Page", null, delegate { DeleteCurrentPage(); }));
            pagesMenu.DropDownItems.Add(new ToolStripSeparator());
            pagesMenu.DropDownItems.Add(new ToolStripMenuItem("Rotate Current Page Right And &Keep", null, delegate { RotateCurrentPageRightAndKeep(); }));
            pagesMenu.DropDownItems.Add(new ToolStripSeparator());
            pagesMenu.DropDownItems.Add(new ToolStripMenuItem("&Extract Pages...", null, delegate { ExtractPages(); }));
            pagesMenu.DropDownItems.Add(new ToolStripMenuItem("&Merge Selected PDFs...", null, delegate { MergeSelectedPdfs(); }));
            menu.Items.Add(pagesMenu);

            // Advanced entries use the pdftron SDK and check the license through
            // EnsureAdvancedPdfAvailable first; Apryse License Status only reports the state.
            ToolStripMenuItem advancedMenu = new ToolStripMenuItem("&Advanced");
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("Apryse License &Status", null, delegate { ShowAdvancedPdfStatus(); }));
            advancedMenu.DropDownItems.Add(new ToolStripSeparator());
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("Fill Text &Field...", null, delegate { FillTextFormField(); }));
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("Toggle &Check Box Field...", null, delegate { ToggleCheckBoxFormField(); }));
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("&Flatten Form Fields", null, delegate { FlattenFormFields(); }));
            advancedMenu.DropDownItems.Add(new ToolStripSeparator());
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("Add &Note Annotation...", null, delegate { AddNoteAnnotation(); }));
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("Add &Free Text Annotation...", null, delegate { AddFreeTextAnnotation(); }));
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("Add &Draft Stamp Annotation", null, delegate { AddDraftStampAnnotation(); }));
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("&Delete Clear PDF Annotations On Current Page", null, delegate { DeleteClearPdfAnnotationsOnCurrentPage(); }));
            advancedMenu.DropDownItems.Add(new ToolStripSeparator());
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("&Redact Found Text...", null, delegate { RedactFoundText(); }));
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("&Replace Found Text Visually...", null, delegate { ReplaceFoundTextVisually(); }));
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("Redact Current Page &Area...", null, delegate { RedactCurrentPageArea(); }));
            advancedMenu.DropDownItems.Add(new ToolStripSeparator());
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("&Sign With PFX Certificate...", null, delegate { SignWithPfxCertificate(); }));
            advancedMenu.DropDownItems.Add(new ToolStripMenuItem("Show Signature &Status", null, delegate { ShowSignatureStatus(); }));
            menu.Items.Add(advancedMenu);

            ToolStripMenuItem toolsMenu = new ToolStripMenuItem("&Tools");
            toolsMenu.DropDownItems.Add(new ToolStripMenuItem("Open Local &Logs Folder", null, delegate { OpenLogsFolder(); }));
            menu.Items.Add(toolsMenu);

            ToolStripMenuItem helpMenu = new ToolStripMenuItem("&Help");
            helpMenu.DropDownItems.Add(new ToolStripMenuItem("&About Clear PDF", null, delegate { ShowAbout(); }));
            menu.Items.Add(helpMenu);

            return menu;
        }

        /// <summary>
        /// Labels are fixed-size, with AutoSize off, and transparent, so callers must give bounds;
        /// the layout methods and prompt dialogs do so.
        /// </summary>
        private static Label CreateLabel(string text, int size, FontStyle style, Color color, ContentAlignment alignment)
        {
            return new Label
            {
                AutoSize = false,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", size, style),
                ForeColor = color,
                Text = text,
                TextAlign = alignment,
            };
        }

        /// <summary>
        /// Builds a flat, bold button: primary buttons get a blue fill and white text, the others
        /// white with a gray border. The action is captured in the click handler, so the same
        /// helper also builds the prompt dialogs' OK and Cancel buttons.
        /// </summary>
        private Button CreateCommandButton(string text, bool primary, Action action)
        {
            Button button = new Button
            {
                AutoSize = false,
                BackColor = primary ? Color.FromArgb(59, 113, 159) : Color.White,
                Cursor = Cursors.Hand,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = primary ? Color.White : Color.FromArgb(45, 55, 62),
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
            };
            button.FlatAppearance.BorderColor = primary ? Color.FromArgb(59, 113, 159) : Color.FromArgb(210, 218, 224);
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(36, 87, 126) : Color.FromArgb(241, 245, 249);
            button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(31, 76, 111) : Color.FromArgb(226, 232, 240);
            // Primary buttons recolor whenever Enabled changes, switching between the normal and
            // the lighter disabled blue, and once now for the initial state.
            if (primary)
            {
                button.EnabledChanged += delegate { ApplyPrimaryButtonColors(button); };
                ApplyPrimaryButtonColors(button);
            }
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// Disabled primary buttons keep white text on a lighter blue; the border follows the fill,
        /// so no separate outline shows in either state.
        /// </summary>
        private static void ApplyPrimaryButtonColors(Button button)
        {
            button.UseVisualStyleBackColor = false;
            button.BackColor = button.Enabled
                ? Color.FromArgb(59, 113, 159)
                : Color.FromArgb(88, 133, 171);
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = button.BackColor;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(36, 87, 126);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(31, 76, 111);
        }

        /// <summary>
        /// Single-file picker filtered to .pdf. Cancel does nothing; a chosen file still goes
        /// through OpenPdfPath's checks.
        /// </summary>
        private void OpenPdfDialog()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Open PDF";
                dialog.Filter = "PDF files (*.pdf)|*.pdf";
                dialog.Multiselect = false;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenPdfPath(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Central entry point for showing a file: opening, saving, undo, redo and every rewrite
        /// end here. It checks the path, drops placed items and the previous document, loads the
        /// new one, and resets search, page, zoom and pending-edit state.
        /// </summary>
        private void OpenPdfPath(string path)
        {
            // Missing files and other extensions only get a status message; the extension test
            // ignores case, so a .PDF name is accepted.
            if (!File.Exists(path) || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                statusLabel.Text = "Select one PDF file.";
                return;
            }

            try
            {
                UseWaitCursor = true;
                // Placed items are removed before the switch, so anything not yet baked by Save As
                // is discarded; undo, redo and every rewrite therefore drop them too.
                ClearEditableItems();
                // The old document is disposed before the new one loads, so if loading throws,
                // nothing stays open in the viewer.
                CloseLoadedDocument();
                PdfDocument loaded = PdfDocument.Load(this, path);
                currentDocument = loaded;
                currentPath = path;
                currentMatches = null;
                currentMatchIndex = -1;
                activePage = 1;
                currentSearchQuery = "";
                ClearPendingEdit();
                automaticFitMode = true;
                pdfViewer.Document = loaded;
                // Fit mode comes from window state and viewer size; customZoom goes back to 100%
                // as the base for later +/- steps.
                pdfViewer.ZoomMode = DetermineAutomaticFitMode();
                customZoom = 1.0;
                // Zero-based renderer page: the view starts at the first page, matching activePage
                // 1.
                pdfViewer.Renderer.Page = 0;
                welcomePanel.Visible = false;
                pdfViewer.BringToFront();
                SetDocumentControls(true);
                Text = "Clear PDF - " + Path.GetFileName(path);
                statusLabel.Text = Path.GetFileName(path);
                UpdateControls();
            }
            catch (Exception error)
            {
                // The full exception goes to ClearPdfDiagnostics.Log; the user sees only its
                // message.
                ClearPdfDiagnostics.Log("error", "Open PDF failed", error.ToString());
                MessageBox.Show(this, "This PDF could not be opened." + Environment.NewLine + error.Message, "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
                statusLabel.Text = "Open failed.";
            }
            finally
            {
                // Runs after success and failure alike, so the wait cursor never stays on.
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Returns to the welcome state. The undo and redo stacks are kept, so undo after closing
        /// reopens the last file pushed before the close.
        /// </summary>
        private void CloseDocument()
        {
            ClearEditableItems();
            CloseLoadedDocument();
            currentPath = "";
            currentMatches = null;
            currentMatchIndex = -1;
            activePage = 0;
            currentSearchQuery = "";
            ClearPendingEdit();
            Text = "Clear PDF";
            welcomePanel.Visible = true;
            welcomePanel.BringToFront();
            SetDocumentControls(false);
            statusLabel.Text = "Ready";
            UpdateControls();
        }

        /// <summary>
        /// Detaches the viewer first, then disposes the document. Callers use it both to switch
        /// documents and to let go of the open file before Save As writes over it.
        /// </summary>
        private void CloseLoadedDocument()
        {
            pdfViewer.Document = null;
            if (currentDocument != null)
            {
                currentDocument.Dispose();
                currentDocument = null;
            }
        }

        /// <summary>
        /// Save As in three steps: bake placed items into temp files, put the result at the chosen
        /// path, then reopen that path so the view and currentPath follow the saved copy. Undo and
        /// redo history is cleared, so undo cannot step back past the save.
        /// </summary>
        private void SaveCurrentPdf()
        {
            if (currentDocument == null)
            {
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save PDF As";
                dialog.Filter = "PDF files (*.pdf)|*.pdf";
                // Suggests the current file name, or document.pdf when there is no path.
                dialog.FileName = string.IsNullOrEmpty(currentPath) ? "document.pdf" : Path.GetFileName(currentPath);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    string outputPath = dialog.FileName;
                    string sourcePath = currentPath;
                    // With no placed items the source stays the open file; otherwise it is the
                    // last temp file of the baking chain.
                    if (editableItems.Count > 0)
                    {
                        sourcePath = BakeEditableItemsToTemporaryPdf();
                    }

                    // When the open file exists on disk, the result is copied byte for byte; the
                    // else branch, for a path with no file, saves the PdfiumViewer document
                    // itself.
                    if (!string.IsNullOrEmpty(currentPath) && File.Exists(currentPath))
                    {
                        // The copy is skipped when source and target are the same file, compared
                        // by full path ignoring case; saving an unchanged file over itself is then
                        // only a reopen.
                        if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
                        {
                            if (string.Equals(Path.GetFullPath(currentPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
                            {
                                // The viewer holds the open file, so it lets go before the file is written over.
                                CloseLoadedDocument();
                            }
                            // Overwrite is allowed here, because the save dialog has already asked
                            // about replacing an existing file.
                            File.Copy(sourcePath, outputPath, true);
                        }
                    }
                    else
                    {
                        currentDocument.Save(outputPath);
                    }
                    // currentPath is set before the reopen; OpenPdfPath sets it again when loading
                    // succeeds.
                    currentPath = outputPath;
                    undoDocumentPaths.Clear();
                    redoDocumentPaths.Clear();
                    ClearEditableItems();
                    // The reopen runs after the stacks are emptied and items removed, so the view
                    // starts clean on the saved file.
                    OpenPdfPath(outputPath);
                    statusLabel.Text = "Saved " + Path.GetFileName(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Builds a copy of the file without the current page, after a confirmation; the copy
        /// becomes the working file and can be undone.
        /// </summary>
        private void DeleteCurrentPage()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            // A one-page file is refused, because CopyPages would be left with no pages and throw.
            if (PageCount <= 1)
            {
                MessageBox.Show(this, "A PDF must keep at least one page.", "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Zero-based index of the page to drop; on page 3 this is 2, and the selection below
            // keeps every other index.
            int pageToDelete = Math.Max(0, CurrentPage - 1);
            DialogResult result = MessageBox.Show(this, "Delete page " + CurrentPage + " from the working copy?", "Clear PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            // The lambda reads currentPath when ApplyPageOperation runs it, which is still the
            // file on screen at that point.
            ApplyPageOperation("Delete page failed", delegate(string output)
            {
                CopyPages(currentPath, output, delegate(int pageIndex) { return pageIndex != pageToDelete; }, -1, false, -1);
                return "Deleted page " + (pageToDelete + 1) + ". Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Passes the current index as the insert point with insertBlankPage true, so CopyPages
        /// adds a blank page of the same size and rotation right after it. On page 2 of 4 the
        /// result has 5 pages and the blank is page 3.
        /// </summary>
        private void InsertBlankPageAfterCurrent()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }

            int currentPageIndex = Math.Max(0, CurrentPage - 1);
            ApplyPageOperation("Insert blank page failed", delegate(string output)
            {
                CopyPages(currentPath, output, null, currentPageIndex, true, -1);
                return "Inserted blank page after page " + (currentPageIndex + 1) + ". Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Passes the current index as duplicatePageIndex, so CopyPages adds that page a second
        /// time right after the original.
        /// </summary>
        private void DuplicateCurrentPage()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }

            int currentPageIndex = Math.Max(0, CurrentPage - 1);
            ApplyPageOperation("Duplicate page failed", delegate(string output)
            {
                CopyPages(currentPath, output, null, currentPageIndex, false, currentPageIndex);
                return "Duplicated page " + (currentPageIndex + 1) + ". Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Unlike RotateRight, which only turns the view, this writes 90 more degrees into the
        /// page's own Rotate value in a new working file.
        /// </summary>
        private void RotateCurrentPageRightAndKeep()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }

            int currentPageIndex = Math.Max(0, CurrentPage - 1);
            ApplyPageOperation("Rotate page failed", delegate(string output)
            {
                CopyPages(currentPath, output, null, -1, false, -1, currentPageIndex);
                return "Rotated page " + (currentPageIndex + 1) + " right. Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Replaces the working copy with only the chosen pages. The prompt defaults to the current
        /// page number; a blank or cancelled prompt does nothing.
        /// </summary>
        private void ExtractPages()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }

            string defaultRange = Convert.ToString(CurrentPage);
            string range = PromptForText("Extract Pages", "Pages to extract, for example 1-3,5:", defaultRange);
            if (string.IsNullOrWhiteSpace(range))
            {
                return;
            }

            List<int> pagesToExtract;
            // TryParsePageRange returns zero-based indexes without duplicates; any bad part
            // rejects the whole range and shows the allowed page span.
            if (!TryParsePageRange(range, PageCount, out pagesToExtract))
            {
                MessageBox.Show(this, "Enter valid page numbers from 1 to " + PageCount + ".", "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ApplyPageOperation("Extract pages failed", delegate(string output)
            {
                // Output keeps source order, because CopyPages walks pages in order and only asks
                // the set: the range 5,1-2 yields pages 1, 2 and 5.
                HashSet<int> selected = new HashSet<int>(pagesToExtract);
                CopyPages(currentPath, output, delegate(int pageIndex) { return selected.Contains(pageIndex); }, -1, false, -1);
                return "Extracted " + pagesToExtract.Count + " page(s). Save As to keep this PDF.";
            });
        }

        /// <summary>
        /// Appends the chosen PDFs after every page of the open file, in the order the dialog
        /// returns their names, into a new working copy.
        /// </summary>
        private void MergeSelectedPdfs()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Merge Selected PDFs";
                dialog.Filter = "PDF files (*.pdf)|*.pdf";
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileNames.Length == 0)
                {
                    return;
                }

                // The names are copied out so the lambda does not depend on the dialog object.
                string[] selectedFiles = dialog.FileNames;
                ApplyPageOperation("Merge PDFs failed", delegate(string output)
                {
                    MergePdfFiles(currentPath, selectedFiles, output);
                    return "Merged " + selectedFiles.Length + " selected PDF(s). Save As to keep the edited PDF.";
                });
            }
        }

        /// <summary>
        /// Shows ClearPdfAdvancedPdf.Status together with the environment variable name and the
        /// file path that the message lists as license sources.
        /// </summary>
        private void ShowAdvancedPdfStatus()
        {
            MessageBox.Show(
                this,
                ClearPdfAdvancedPdf.Status + Environment.NewLine + Environment.NewLine +
                "License sources:" + Environment.NewLine +
                "CLEARPDF_APRYSE_LICENSE" + Environment.NewLine +
                ClearPdfAdvancedPdf.LicensePath,
                "Advanced PDF Editing",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Gate in front of every pdftron command: true when ClearPdfAdvancedPdf.IsLicensed,
        /// otherwise a status line, a message box and false. The file-level helpers below test
        /// IsLicensed again and throw, so they refuse work even when called without this gate.
        /// </summary>
        private bool EnsureAdvancedPdfAvailable()
        {
            if (ClearPdfAdvancedPdf.IsLicensed)
            {
                return true;
            }

            statusLabel.Text = "Advanced PDF editing is unavailable until Apryse is licensed.";
            MessageBox.Show(
                this,
                ClearPdfAdvancedPdf.Status + Environment.NewLine + Environment.NewLine +
                "Set CLEARPDF_APRYSE_LICENSE or write the key to:" + Environment.NewLine +
                ClearPdfAdvancedPdf.LicensePath,
                "Advanced PDF Editing",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Lists text fields so the first name can serve as the prompt default; any typed name is
        /// accepted here, and FillTextFormFieldFile rejects one that is not a text field.
        /// </summary>
        private void FillTextFormField()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            // Names are read from the file on disk, so they reflect the working copy and not
            // placed overlays.
            List<string> fieldNames = GetFormFieldNames(currentPath, Field.Type.e_text);
            if (fieldNames.Count == 0)
            {
                MessageBox.Show(this, "This PDF does not expose text form fields.", "Advanced PDF Editing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string fieldName = PromptForText("Fill Text Field", "Field name:", fieldNames[0]);
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return;
            }
            // Null means Cancel; an empty value is allowed and clears the field.
            string value = PromptForText("Fill Text Field", "Value for " + fieldName + ":", "");
            if (value == null)
            {
                return;
            }

            ApplyAdvancedPdfOperation("Fill text field failed", delegate(string output)
            {
                // The name is trimmed both here and in the status line, so spaces around a typed
                // name do not break the lookup.
                FillTextFormFieldFile(currentPath, output, fieldName.Trim(), value);
                return "Filled form field " + fieldName.Trim() + ". Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Same flow as FillTextFormField for check boxes, with no value prompt: the field's
        /// current state is flipped.
        /// </summary>
        private void ToggleCheckBoxFormField()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            // Only check-box fields are offered; the first becomes the default name.
            List<string> fieldNames = GetFormFieldNames(currentPath, Field.Type.e_check);
            if (fieldNames.Count == 0)
            {
                MessageBox.Show(this, "This PDF does not expose check box form fields.", "Advanced PDF Editing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string fieldName = PromptForText("Toggle Check Box Field", "Field name:", fieldNames[0]);
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return;
            }

            ApplyAdvancedPdfOperation("Toggle check box failed", delegate(string output)
            {
                ToggleCheckBoxFormFieldFile(currentPath, output, fieldName.Trim());
                return "Toggled check box field " + fieldName.Trim() + ". Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// After confirmation, writes a copy in which pdftron's FlattenAnnotations has merged form
        /// fields into the page content.
        /// </summary>
        private void FlattenFormFields()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            DialogResult result = MessageBox.Show(this, "Flatten form fields into page content in the working copy?", "Advanced PDF Editing", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            ApplyAdvancedPdfOperation("Flatten form fields failed", delegate(string output)
            {
                FlattenFormFieldsFile(currentPath, output);
                return "Flattened form fields. Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Adds a closed sticky-note annotation holding the prompt text to the current page; blank
        /// text cancels.
        /// </summary>
        private void AddNoteAnnotation()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            string note = PromptForText("Add Note Annotation", "Note text:", "");
            if (string.IsNullOrWhiteSpace(note))
            {
                return;
            }

            // Zero-based index of the page on screen; the file helpers add one for pdftron's
            // one-based page numbers.
            int pageIndex = Math.Max(0, CurrentPage - 1);
            ApplyAdvancedPdfOperation("Add note annotation failed", delegate(string output)
            {
                AddNoteAnnotationFile(currentPath, output, pageIndex, note.Trim());
                return "Added note annotation. Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Adds a free text box with the prompt text to the current page; blank text cancels.
        /// </summary>
        private void AddFreeTextAnnotation()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            string text = PromptForText("Add Free Text Annotation", "Annotation text:", "");
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            int pageIndex = Math.Max(0, CurrentPage - 1);
            ApplyAdvancedPdfOperation("Add free text annotation failed", delegate(string output)
            {
                AddFreeTextAnnotationFile(currentPath, output, pageIndex, text.Trim());
                return "Added free text annotation. Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Needs no input: adds a red Draft rubber stamp to the current page.
        /// </summary>
        private void AddDraftStampAnnotation()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            int pageIndex = Math.Max(0, CurrentPage - 1);
            ApplyAdvancedPdfOperation("Add stamp annotation failed", delegate(string output)
            {
                AddDraftStampAnnotationFile(currentPath, output, pageIndex);
                return "Added draft stamp annotation. Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Removes only annotations tagged with the ClearPDF custom data, which includes signature
        /// widgets from SignPdfWithPfxFile, and leaves all others in the file.
        /// </summary>
        private void DeleteClearPdfAnnotationsOnCurrentPage()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            int pageIndex = Math.Max(0, CurrentPage - 1);
            DialogResult result = MessageBox.Show(this, "Delete annotations created by Clear PDF on page " + CurrentPage + "?", "Advanced PDF Editing", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            ApplyAdvancedPdfOperation("Delete Clear PDF annotations failed", delegate(string output)
            {
                int deleted = DeleteClearPdfAnnotationsFile(currentPath, output, pageIndex);
                return "Deleted " + deleted + " Clear PDF annotation(s). Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// After a warning, applies true redaction to every match of the query across all pages;
        /// each matched area becomes one redaction box overlaid with the word Redacted.
        /// </summary>
        private void RedactFoundText()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            string query = PromptForText("Redact Found Text", "Text to redact everywhere in this PDF:", "");
            if (string.IsNullOrWhiteSpace(query))
            {
                return;
            }

            DialogResult result = MessageBox.Show(this, "Apply true redaction for all matches of this text? This removes matching content from the working copy.", "Advanced PDF Editing", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes)
            {
                return;
            }

            ApplyAdvancedPdfOperation("Redact found text failed", delegate(string output)
            {
                // The count is of boxes, not matches, and is reported in the status line.
                int redactionCount = RedactFoundTextFile(currentPath, output, query.Trim(), "Redacted");
                return "Applied " + redactionCount + " redaction(s). Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Two prompts, both required, then a warning. Matches are redacted with no overlay, and
        /// the replacement text is written over each former match box at a size derived from the
        /// box height.
        /// </summary>
        private void ReplaceFoundTextVisually()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            string searchText = PromptForText("Replace Found Text Visually", "Text to find and remove:", "");
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return;
            }

            string replacementText = PromptForText("Replace Found Text Visually", "Replacement text to place over each match:", "");
            if (string.IsNullOrWhiteSpace(replacementText))
            {
                return;
            }

            DialogResult result = MessageBox.Show(this, "This will apply true redaction to matching content, then place replacement text at those locations. It is for simple visible text edits, not arbitrary PDF object rewriting.", "Advanced PDF Editing", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes)
            {
                return;
            }

            ApplyAdvancedPdfOperation("Replace found text visually failed", delegate(string output)
            {
                // Reports how many boxes received replacement text.
                int replacementCount = ReplaceFoundTextVisuallyFile(currentPath, output, searchText.Trim(), replacementText.Trim());
                return "Replaced " + replacementCount + " visible text occurrence(s). Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Redacts one rectangle in PDF coordinates on the current page. The default 72,72,300,140
        /// is a 228 by 68 box, and corner order does not matter because the file helper normalizes
        /// it.
        /// </summary>
        private void RedactCurrentPageArea()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            string rectangle = PromptForText("Redact Current Page Area", "PDF rectangle x1,y1,x2,y2:", "72,72,300,140");
            if (string.IsNullOrWhiteSpace(rectangle))
            {
                return;
            }

            double x1;
            double y1;
            double x2;
            double y2;
            // Parsing rejects anything but four numbers and rectangles with no width or height,
            // before any file work starts.
            if (!TryParsePdfRectangle(rectangle, out x1, out y1, out x2, out y2))
            {
                MessageBox.Show(this, "Enter four numeric PDF coordinates: x1,y1,x2,y2.", "Advanced PDF Editing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int pageIndex = Math.Max(0, CurrentPage - 1);
            ApplyAdvancedPdfOperation("Redact current page area failed", delegate(string output)
            {
                RedactPageAreaFile(currentPath, output, pageIndex, x1, y1, x2, y2, "Redacted");
                return "Applied current-page redaction. Save As to keep the edited PDF.";
            });
        }

        /// <summary>
        /// Collects the certificate file, its password and a reason, then signs a copy. Each prompt
        /// returns null on Cancel, which stops the flow; an empty password or reason is passed on
        /// as entered.
        /// </summary>
        private void SignWithPfxCertificate()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Select PFX Certificate";
                dialog.Filter = "PFX certificates (*.pfx;*.p12)|*.pfx;*.p12";
                dialog.Multiselect = false;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Masked entry; the password is passed on only in memory to the signing helper.
                string password = PromptForSecret("PFX Password", "Certificate password:");
                if (password == null)
                {
                    return;
                }

                string reason = PromptForText("Digital Signature", "Signing reason:", "Approved in Clear PDF");
                if (reason == null)
                {
                    return;
                }

                int pageIndex = Math.Max(0, CurrentPage - 1);
                ApplyAdvancedPdfOperation("Digital signature failed", delegate(string output)
                {
                    // dialog.FileName is read inside the lambda; this works because
                    // ApplyAdvancedPdfOperation runs it synchronously, before the using block
                    // disposes the dialog.
                    SignPdfWithPfxFile(currentPath, output, pageIndex, dialog.FileName, password, reason);
                    return "Digitally signed PDF. Save As to keep the signed PDF.";
                });
            }
        }

        /// <summary>
        /// Read-only: verifies the signatures in the file on disk and shows the report; it writes
        /// nothing and records no undo state.
        /// </summary>
        private void ShowSignatureStatus()
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (!EnsureAdvancedPdfAvailable())
            {
                return;
            }

            try
            {
                MessageBox.Show(this, GetSignatureStatusText(currentPath), "Digital Signature Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                ClearPdfDiagnostics.Log("error", "Signature status failed", error.ToString());
                MessageBox.Show(this, "Clear PDF could not read signature status." + Environment.NewLine + error.Message, "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs a pdftron operation that writes into a fresh temp path and returns a status line.
        /// Only after it succeeds is the shown file pushed for undo and the new file opened; an
        /// exception leaves the view and both stacks as they were, and is logged and shown.
        /// </summary>
        private void ApplyAdvancedPdfOperation(string logMessage, PageOperation operation)
        {
            try
            {
                string outputPath = CreateTemporaryPdfPath("clearpdf-advanced");
                string status = operation(outputPath);
                // Pushed before the reopen: PushUndoState reads currentPath, which OpenPdfPath is
                // about to replace.
                PushUndoState();
                OpenPdfPath(outputPath);
                statusLabel.Text = status;
            }
            catch (Exception error)
            {
                ClearPdfDiagnostics.Log("error", logMessage, error.ToString());
                MessageBox.Show(this, "Clear PDF could not complete this advanced PDF operation." + Environment.NewLine + error.Message, "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same sequence as ApplyAdvancedPdfOperation for PdfSharp page rewrites, with its own temp
        /// prefix and error text.
        /// </summary>
        private void ApplyPageOperation(string logMessage, PageOperation operation)
        {
            try
            {
                string outputPath = CreateTemporaryPdfPath("clearpdf-pages");
                string status = operation(outputPath);
                PushUndoState();
                OpenPdfPath(outputPath);
                statusLabel.Text = status;
            }
            catch (Exception error)
            {
                ClearPdfDiagnostics.Log("error", logMessage, error.ToString());
                MessageBox.Show(this, "Clear PDF could not complete this page operation." + Environment.NewLine + error.Message, "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes a one-page letter-size PDF to a temp file and opens it like any other file. No
        /// undo entry is pushed, and because the path exists, a later Save As copies that file.
        /// </summary>
        internal void CreateBlankPdf()
        {
            try
            {
                string path = CreateTemporaryPdfPath("clearpdf-new");
                CreateBlankPdfFile(path);
                OpenPdfPath(path);
                statusLabel.Text = "New blank PDF. Use Add Text or Signature to edit.";
            }
            catch (Exception error)
            {
                ClearPdfDiagnostics.Log("error", "Create PDF failed", error.ToString());
                MessageBox.Show(this, "Clear PDF could not create a blank PDF." + Environment.NewLine + error.Message, "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prompts for text and adds it as a movable overlay; nothing is written into the PDF until
        /// Save As.
        /// </summary>
        private void BeginAddText()
        {
            if (currentDocument == null)
            {
                return;
            }
            string text = PromptForText("Add Text", "Text to place on the PDF:", "");
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // The trimmed text is stored, so the overlay and the later stamp show no leading or
            // trailing spaces.
            AddEditableItem(PendingEditMode.Text, text.Trim(), "");
        }

        private void BeginAddSignature()
        {
            if (currentDocument == null)
            {
                return;
            }
            // Defaults to Environment.UserName, the name of the current user account.
            string name = PromptForText("Signature Stamp", "Name to place as a visible signature stamp:", Environment.UserName);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            AddEditableItem(PendingEditMode.Signature, name.Trim(), "");
        }

        /// <summary>
        /// Limited to PNG, JPEG and BMP, the same extensions the drop handler accepts.
        /// </summary>
        private void BeginAddImage()
        {
            if (currentDocument == null)
            {
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Add Image";
                dialog.Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";
                dialog.Multiselect = false;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AddEditableItem(PendingEditMode.Image, "", dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Adds a text-field overlay whose label is the prompt text; StampPdf later draws it as a
        /// caption over an empty box.
        /// </summary>
        private void AddTextField()
        {
            if (currentDocument == null)
            {
                return;
            }
            string name = PromptForText("Text Field", "Field label:", "Text field");
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            AddEditableItem(PendingEditMode.TextField, name.Trim(), "");
        }

        /// <summary>
        /// Adds a check-box overlay with the prompt text as its label.
        /// </summary>
        private void AddCheckBox()
        {
            if (currentDocument == null)
            {
                return;
            }
            string label = PromptForText("Check Box", "Check box label:", "Check box");
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }
            AddEditableItem(PendingEditMode.CheckBox, label.Trim(), "");
        }

        /// <summary>
        /// Menu and button path: no drop point, so the item goes to a staggered spot inside the
        /// visible page.
        /// </summary>
        internal void AddEditableItem(PendingEditMode mode, string text, string imagePath)
        {
            AddEditableItem(mode, text, imagePath, Point.Empty, false);
        }

        /// <summary>
        /// Drop path: the item goes where the file was dropped, still clamped into the placement
        /// bounds.
        /// </summary>
        private void AddEditableItem(PendingEditMode mode, string text, string imagePath, Point rendererLocation)
        {
            AddEditableItem(mode, text, imagePath, rendererLocation, true);
        }

        /// <summary>
        /// Creates the item record and its control, places the control on the renderer and selects
        /// the item. Style comes from the current edit defaults, so ChooseEditStyle affects only
        /// items added afterward unless one is selected.
        /// </summary>
        private void AddEditableItem(PendingEditMode mode, string text, string imagePath, Point rendererLocation, bool useDropLocation)
        {
            if (currentDocument == null)
            {
                return;
            }

            EditablePdfItem item = new EditablePdfItem
            {
                Mode = mode,
                Text = text ?? "",
                ImagePath = imagePath ?? "",
                FontFamily = editFontFamily,
                FontSize = editFontSize,
                Color = editColor,
            };
            Control control = CreateEditableControl(item);
            item.Control = control;
            // The visible part of the current page when it is big enough, otherwise an inset of
            // the renderer.
            Rectangle visibleBounds = EditablePlacementBounds();
            int offset = editPlacementOffset;
            // Offsets cycle 0 to 7, so eight items added in a row land on distinct spots before
            // the pattern repeats.
            editPlacementOffset = (editPlacementOffset + 1) % 8;
            // Default left: 96 plus 18 per offset, capped at a quarter of the width and never
            // under 24. With bounds at x 100, width 600 and offset 2, left is 100 + min(132, 150)
            // = 232.
            int left = useDropLocation
                ? rendererLocation.X
                : visibleBounds.Left + Math.Max(24, Math.Min(96 + offset * 18, Math.Max(24, visibleBounds.Width / 4)));
            // Same rule downward with 120 plus 32 per offset: top 50, height 800 and offset 2 give
            // 50 + min(184, 200) = 234.
            int top = useDropLocation
                ? rendererLocation.Y
                : visibleBounds.Top + Math.Max(24, Math.Min(120 + offset * 32, Math.Max(24, visibleBounds.Height / 4)));
            // Keeps at least 8 pixels from the left and top edges, and leaves room for the
            // control, or 32 pixels for a tiny one, before the right and bottom edges; if the
            // bounds are too small the 8-pixel margin wins.
            left = Math.Max(visibleBounds.Left + 8, Math.Min(left, visibleBounds.Right - Math.Max(32, control.Width)));
            top = Math.Max(visibleBounds.Top + 8, Math.Min(top, visibleBounds.Bottom - Math.Max(32, control.Height)));
            control.Location = new Point(left, top);
            // The Tag links the control back to its item; ResolveEditableControl relies on it to
            // find the item from a child label.
            control.Tag = item;
            AttachDragHandlers(control);
            // As a child of the renderer its Location is in renderer client coordinates, the same
            // space BakeEditableItemsToTemporaryPdf maps to PDF points.
            pdfViewer.Renderer.Controls.Add(control);
            control.BringToFront();
            editableItems.Add(item);
            selectedEditableItem = item;
            if (mode == PendingEditMode.Image)
            {
                statusLabel.Text = "Image added. Drag it into position, then Save As.";
            }
            else if (mode == PendingEditMode.Signature)
            {
                statusLabel.Text = "Signature added. Drag it into position, then Save As.";
            }
            else if (mode == PendingEditMode.TextField)
            {
                statusLabel.Text = "Text field added. Drag it into position, then Save As.";
            }
            else if (mode == PendingEditMode.CheckBox)
            {
                statusLabel.Text = "Check box added. Drag it into position, then Save As.";
            }
            else
            {
                statusLabel.Text = "Text added. Drag it into position, then Save As.";
            }
        }

        /// <summary>
        /// Prefers the current page's on-screen rectangle clipped to the renderer, but only when
        /// the page and the clipped part are both at least 120 pixels each way. Otherwise it uses
        /// the renderer's client area shrunk by 48 per side, and if that is under 120 it falls back
        /// to a rectangle at 24,24 of at least 240 by 180.
        /// </summary>
        private Rectangle EditablePlacementBounds()
        {
            Rectangle pageBounds = Rectangle.Empty;
            if (currentDocument != null && CurrentPage > 0)
            {
                try
                {
                    // Any exception from GetOuterBounds counts as having no page bounds.
                    pageBounds = pdfViewer.Renderer.GetOuterBounds(Math.Max(0, CurrentPage - 1));
                }
                catch
                {
                    pageBounds = Rectangle.Empty;
                }
            }

            Rectangle rendererBounds = pdfViewer.Renderer.ClientRectangle;
            // Both tests are needed: a large page may be mostly scrolled out of view, leaving a
            // clipped part too thin to place an item in.
            if (pageBounds.Width >= 120 && pageBounds.Height >= 120)
            {
                Rectangle intersection = Rectangle.Intersect(pageBounds, rendererBounds);
                if (intersection.Width >= 120 && intersection.Height >= 120)
                {
                    return intersection;
                }
            }

            // A renderer 800 by 600 becomes 704 by 504 starting at 48,48.
            rendererBounds.Inflate(-48, -48);
            if (rendererBounds.Width < 120 || rendererBounds.Height < 120)
            {
                rendererBounds = new Rectangle(24, 24, Math.Max(240, pdfViewer.Renderer.ClientSize.Width - 48), Math.Max(180, pdfViewer.Renderer.ClientSize.Height - 48));
            }
            return rendererBounds;
        }

        /// <summary>
        /// Chooses the on-screen look by mode: a picture box for images, bordered panels for text
        /// fields and check boxes, and an autosized label for text and signatures. The control's
        /// center is what Save As maps to a PDF point; the drawn size in the PDF is computed again
        /// by StampPdf.
        /// </summary>
        private Control CreateEditableControl(EditablePdfItem item)
        {
            if (item.Mode == PendingEditMode.Image)
            {
                PictureBox picture = new PictureBox
                {
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    Cursor = Cursors.SizeAll,
                    Size = new Size(180, 120),
                    SizeMode = PictureBoxSizeMode.Zoom,
                };
                // The loaded image is copied into a new Bitmap and disposed, so GDI+ does not keep
                // the image file locked while the item exists.
                using (Image source = Image.FromFile(item.ImagePath))
                {
                    picture.Image = new Bitmap(source);
                }
                return picture;
            }
            // Text fields show only the caption on a white bordered panel; the caption uses the
            // item's font family at 8 points until a restyle.
            if (item.Mode == PendingEditMode.TextField)
            {
                Panel panel = new Panel
                {
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    Cursor = Cursors.SizeAll,
                    Size = new Size(220, 34),
                };
                Label label = new Label
                {
                    AutoSize = true,
                    Dock = DockStyle.Top,
                    Height = 14,
                    Text = item.Text,
                    Font = new Font(item.FontFamily, 8F),
                    ForeColor = Color.FromArgb(78, 87, 95),
                    BackColor = Color.Transparent,
                    UseMnemonic = false,
                };
                panel.Controls.Add(label);
                return panel;
            }
            if (item.Mode == PendingEditMode.CheckBox)
            {
                Panel panel = new Panel
                {
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                    Cursor = Cursors.SizeAll,
                    Size = new Size(180, 24),
                };
                // An empty bordered 16-pixel label stands in for the box; StampPdf draws a
                // 16-point square in the same role.
                Label box = new Label
                {
                    AutoSize = false,
                    BorderStyle = BorderStyle.FixedSingle,
                    Location = new Point(4, 4),
                    Size = new Size(16, 16),
                    BackColor = Color.White,
                    UseMnemonic = false,
                };
                Label label = new Label
                {
                    AutoSize = true,
                    Location = new Point(26, 3),
                    Size = new Size(148, 18),
                    Text = item.Text,
                    Font = new Font(item.FontFamily, (float)item.FontSize),
                    ForeColor = item.Color,
                    BackColor = Color.Transparent,
                    UseMnemonic = false,
                };
                panel.Controls.Add(box);
                panel.Controls.Add(label);
                return panel;
            }
            // Signatures read Signed by plus the name in bold Segoe Script, matching the text
            // StampPdf draws; plain text uses the chosen family and size.
            string labelText = item.Mode == PendingEditMode.Signature ? "Signed by " + item.Text : item.Text;
            // UseMnemonic is off, so an ampersand in the text shows as typed instead of becoming
            // an access key.
            return new Label
            {
                AutoSize = true,
                BackColor = Color.FromArgb(255, 255, 248),
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.SizeAll,
                Font = new Font(item.Mode == PendingEditMode.Signature ? "Segoe Script" : item.FontFamily, (float)item.FontSize, item.Mode == PendingEditMode.Signature ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = item.Color,
                Padding = new Padding(4),
                Text = labelText,
                UseMnemonic = false,
                // Mono draws no text in an autosized bordered label unless it uses GDI+ text.
                UseCompatibleTextRendering = true,
            };
        }

        /// <summary>
        /// Wires press, move and release handlers into the control and all its descendants, so
        /// pressing on a child label drags the whole item.
        /// </summary>
        private void AttachDragHandlers(Control control)
        {
            control.MouseDown += BeginDragEditableControl;
            control.MouseMove += DragEditableControl;
            control.MouseUp += EndDragEditableControl;
            foreach (Control child in control.Controls)
            {
                AttachDragHandlers(child);
            }
        }

        /// <summary>
        /// Starts a drag from a press on an item or any of its children: selects the item, records
        /// where inside it the pointer grabbed, captures the mouse and starts the polling timer.
        /// </summary>
        private void BeginDragEditableControl(object sender, MouseEventArgs eventArgs)
        {
            if (eventArgs.Button != MouseButtons.Left)
            {
                return;
            }
            Control source = sender as Control;
            draggingEditControl = ResolveEditableControl(source);
            if (draggingEditControl == null)
            {
                return;
            }
            selectedEditableItem = draggingEditControl.Tag as EditablePdfItem;
            // A press on an item takes the keys from a text box, as a press on the page does, so
            // Delete then deletes the item.
            pdfViewer.Renderer.Focus();
            // The grab offset goes through screen coordinates because the sender may be a child
            // label. A press at 10,5 on a label placed at 26,3 in a check-box panel gives an
            // offset of 36,8.
            draggingEditOrigin = draggingEditControl.PointToClient(source.PointToScreen(eventArgs.Location));
            draggingEditControl.BringToFront();
            // Capture keeps mouse moves and the release coming to the item even when the pointer
            // leaves it.
            draggingEditControl.Capture = true;
            editDragTimer.Start();
        }

        /// <summary>
        /// Keeps the grab point under the pointer: the new location is the pointer in renderer
        /// coordinates minus the grab offset. Pointer at 300,200 with offset 36,8 puts the item at
        /// 264,192.
        /// </summary>
        private void DragEditableControl(object sender, MouseEventArgs eventArgs)
        {
            if (draggingEditControl == null || eventArgs.Button != MouseButtons.Left)
            {
                return;
            }
            Control source = sender as Control;
            Point rendererPoint = pdfViewer.Renderer.PointToClient(source.PointToScreen(eventArgs.Location));
            draggingEditControl.Location = new Point(
                rendererPoint.X - draggingEditOrigin.X,
                rendererPoint.Y - draggingEditOrigin.Y);
        }

        /// <summary>
        /// Shared end of both drag paths: releases capture on the item and the renderer, stops
        /// polling and clears the drag. The selection stays, so Delete, Grow or Style apply to the
        /// item just moved.
        /// </summary>
        private void EndDragEditableControl(object sender, MouseEventArgs eventArgs)
        {
            if (draggingEditControl != null)
            {
                draggingEditControl.Capture = false;
            }
            pdfViewer.Renderer.Capture = false;
            editDragTimer.Stop();
            draggingEditControl = null;
        }

        /// <summary>
        /// Second way to start a drag, for presses that reach the renderer inside an item's bounds.
        /// It searches from the most recently added item backward and takes the first hit; here the
        /// renderer captures the mouse, not the item.
        /// </summary>
        private void BeginRendererEditableDrag(object sender, MouseEventArgs eventArgs)
        {
            if (eventArgs.Button != MouseButtons.Left)
            {
                return;
            }
            for (int index = editableItems.Count - 1; index >= 0; index--)
            {
                EditablePdfItem item = editableItems[index];
                if (item.Control == null)
                {
                    continue;
                }
                if (item.Control.Bounds.Contains(eventArgs.Location))
                {
                    draggingEditControl = item.Control;
                    selectedEditableItem = item;
                    // Both points are in renderer coordinates, so the offset is a plain
                    // difference: a press at 250,140 on an item at 200,120 gives 50,20.
                    draggingEditOrigin = new Point(
                        eventArgs.X - item.Control.Left,
                        eventArgs.Y - item.Control.Top);
                    draggingEditControl.BringToFront();
                    pdfViewer.Renderer.Capture = true;
                    editDragTimer.Start();
                    return;
                }
            }
        }

        /// <summary>
        /// Renderer coordinates already, so no screen conversion is needed here, unlike in
        /// DragEditableControl.
        /// </summary>
        private void DragRendererEditableControl(object sender, MouseEventArgs eventArgs)
        {
            if (draggingEditControl == null || eventArgs.Button != MouseButtons.Left)
            {
                return;
            }
            draggingEditControl.Location = new Point(
                eventArgs.X - draggingEditOrigin.X,
                eventArgs.Y - draggingEditOrigin.Y);
        }

        private void EndRendererEditableDrag(object sender, MouseEventArgs eventArgs)
        {
            EndDragEditableControl(sender, eventArgs);
        }

        /// <summary>
        /// Timer step of a drag. It stops itself when no drag is active, ends the drag when the
        /// left button is no longer held even if no MouseUp arrived, and otherwise moves the item
        /// to the global pointer position less the grab offset.
        /// </summary>
        private void ContinueTimedEditableDrag()
        {
            if (draggingEditControl == null)
            {
                editDragTimer.Stop();
                return;
            }
            // Control.MouseButtons is the live button state, so this catches a release that
            // happened outside any control wired to EndDragEditableControl.
            if ((Control.MouseButtons & MouseButtons.Left) != MouseButtons.Left)
            {
                draggingEditControl.Capture = false;
                pdfViewer.Renderer.Capture = false;
                draggingEditControl = null;
                editDragTimer.Stop();
                return;
            }
            Point rendererPoint = pdfViewer.Renderer.PointToClient(Control.MousePosition);
            draggingEditControl.Location = new Point(
                rendererPoint.X - draggingEditOrigin.X,
                rendererPoint.Y - draggingEditOrigin.Y);
        }

        /// <summary>
        /// Walks up the parent chain to the first control whose Tag is an item; returns null when
        /// the press came from a control belonging to no item.
        /// </summary>
        private Control ResolveEditableControl(Control control)
        {
            while (control != null && !(control.Tag is EditablePdfItem))
            {
                control = control.Parent;
            }
            return control;
        }

        /// <summary>
        /// Disposes each item's picture, removes and disposes its control, then empties the list
        /// and clears drag and selection, so no later handler touches a disposed control.
        /// </summary>
        private void ClearEditableItems()
        {
            foreach (EditablePdfItem item in editableItems)
            {
                if (item.Control != null)
                {
                    if (item.Control is PictureBox && ((PictureBox)item.Control).Image != null)
                    {
                        ((PictureBox)item.Control).Image.Dispose();
                    }
                    pdfViewer.Renderer.Controls.Remove(item.Control);
                    item.Control.Dispose();
                }
            }
            editableItems.Clear();
            draggingEditControl = null;
            selectedEditableItem = null;
        }

        /// <summary>
        /// Removes the selected overlay in the same steps ClearEditableItems uses for all of them;
        /// with no selection it only reports that.
        /// </summary>
        private void DeleteSelectedEditableItem()
        {
            if (selectedEditableItem == null || selectedEditableItem.Control == null)
            {
                statusLabel.Text = "No created object is selected.";
                return;
            }

            EditablePdfItem item = selectedEditableItem;
            if (item.Control is PictureBox && ((PictureBox)item.Control).Image != null)
            {
                ((PictureBox)item.Control).Image.Dispose();
            }
            pdfViewer.Renderer.Controls.Remove(item.Control);
            item.Control.Dispose();
            editableItems.Remove(item);
            selectedEditableItem = null;
            statusLabel.Text = "Deleted selected created object.";
        }

        /// <summary>
        /// Scales the font by the factor within 6..72 points, then restyles. Labels autosize to the
        /// new font; panels and pictures also get width kept within 24..900 and height within
        /// 18..900. A 180 by 120 picture grown by 1.12 becomes 202 by 134 after rounding 201.6 and
        /// 134.4.
        /// </summary>
        private void ScaleSelectedEditableItem(double factor)
        {
            if (selectedEditableItem == null || selectedEditableItem.Control == null)
            {
                statusLabel.Text = "No created object is selected.";
                return;
            }

            Control control = selectedEditableItem.Control;
            selectedEditableItem.FontSize = Math.Max(6.0, Math.Min(72.0, selectedEditableItem.FontSize * factor));
            if (control is Label)
            {
                ApplyStyleToEditableControl(selectedEditableItem);
            }
            else
            {
                // Only the on-screen size changes here; an image's size in the PDF is still fitted
                // by StampPdf from its pixels.
                control.Width = Math.Max(24, Math.Min(900, Convert.ToInt32(control.Width * factor)));
                control.Height = Math.Max(18, Math.Min(900, Convert.ToInt32(control.Height * factor)));
                ApplyStyleToEditableControl(selectedEditableItem);
            }
            statusLabel.Text = "Resized selected created object.";
        }

        /// <summary>
        /// Records the file now shown so undo can reopen it, and empties redo because a new change
        /// starts a new branch of history. Nothing is pushed when no file exists at currentPath.
        /// </summary>
        private void PushUndoState()
        {
            if (!string.IsNullOrEmpty(currentPath) && File.Exists(currentPath))
            {
                undoDocumentPaths.Push(currentPath);
                redoDocumentPaths.Clear();
            }
        }

        /// <summary>
        /// Pushes the shown file onto redo, pops the previous path and reopens it through
        /// OpenPdfPath, which also drops any placed overlays.
        /// </summary>
        private void UndoDocumentChange()
        {
            if (undoDocumentPaths.Count == 0)
            {
                statusLabel.Text = "Nothing to undo.";
                return;
            }

            if (!string.IsNullOrEmpty(currentPath) && File.Exists(currentPath))
            {
                redoDocumentPaths.Push(currentPath);
            }
            string previousPath = undoDocumentPaths.Pop();
            OpenPdfPath(previousPath);
            statusLabel.Text = "Undid document change.";
        }

        /// <summary>
        /// Mirror of UndoDocumentChange: the shown file goes onto undo and the popped redo path is
        /// reopened.
        /// </summary>
        private void RedoDocumentChange()
        {
            if (redoDocumentPaths.Count == 0)
            {
                statusLabel.Text = "Nothing to redo.";
                return;
            }

            if (!string.IsNullOrEmpty(currentPath) && File.Exists(currentPath))
            {
                undoDocumentPaths.Push(currentPath);
            }
            string nextPath = redoDocumentPaths.Pop();
            OpenPdfPath(nextPath);
            statusLabel.Text = "Redid document change.";
        }

        /// <summary>
        /// Stamps each placed item into the PDF in list order, one temp file per item: each item
        /// reads the file written for the one before it, and the first reads currentPath. Returns
        /// currentPath itself when every item is skipped.
        /// </summary>
        internal string BakeEditableItemsToTemporaryPdf()
        {
            string sourcePath = currentPath;
            foreach (EditablePdfItem item in editableItems)
            {
                if (item.Control == null)
                {
                    continue;
                }
                // Each item is mapped by its control's center, kept at least one pixel right of
                // and below its top-left; StampPdf then uses the mapped point as the item's
                // anchor.
                Point rendererPoint = new Point(
                    item.Control.Left + Math.Max(1, item.Control.Width / 2),
                    item.Control.Top + Math.Max(1, item.Control.Height / 2));
                // PdfiumViewer's conversion gives the page under the point; when the center lies
                // off every page, the current page is used and TryMapRendererPointToPdf maps the
                // point onto it by proportion.
                PdfPoint point = pdfViewer.Renderer.PointToPdf(rendererPoint);
                int pageIndex = point.IsValid ? point.Page : Math.Max(0, CurrentPage - 1);
                float pdfX = point.IsValid ? point.Location.X : -1f;
                float pdfY = point.IsValid ? point.Location.Y : -1f;
                // An item that cannot be mapped at all is left out of the saved file instead of
                // failing the save.
                if (!point.IsValid && !TryMapRendererPointToPdf(pageIndex, rendererPoint, out pdfX, out pdfY))
                {
                    continue;
                }
                string tempPath = CreateTemporaryPdfPath("clearpdf-save");
                StampPdf(sourcePath, tempPath, pageIndex, pdfX, pdfY, item.Text, item.Mode, item.ImagePath, 0, item.FontFamily, item.FontSize, item.Color);
                sourcePath = tempPath;
            }
            return sourcePath;
        }

        /// <summary>
        /// Linear mapping from the page's on-screen bounds to the page size PdfiumViewer reports,
        /// measured from the top-left corner. With bounds at 100,50 sized 400 by 520 on a 612 by
        /// 792 page, renderer point 300,310 gives x = 200 * 612 / 400 = 306 and y = 260 * 792 / 520
        /// = 396.
        /// </summary>
        private bool TryMapRendererPointToPdf(int pageIndex, Point rendererPoint, out float pdfX, out float pdfY)
        {
            pdfX = -1f;
            pdfY = -1f;
            if (currentDocument == null || pageIndex < 0 || pageIndex >= PageCount)
            {
                return false;
            }

            Rectangle pageBounds;
            try
            {
                pageBounds = pdfViewer.Renderer.GetOuterBounds(pageIndex);
            }
            catch
            {
                return false;
            }
            if (pageBounds.Width <= 0 || pageBounds.Height <= 0)
            {
                return false;
            }
            // Points outside the page are pulled to the nearest edge first, so an item left partly
            // off the page lands on its border.
            if (!pageBounds.Contains(rendererPoint))
            {
                rendererPoint = new Point(
                    Math.Max(pageBounds.Left, Math.Min(rendererPoint.X, pageBounds.Right)),
                    Math.Max(pageBounds.Top, Math.Min(rendererPoint.Y, pageBounds.Bottom)));
            }

            // Fails with false rather than throwing for a bad page index or empty bounds, which
            // the caller treats as an item to skip.
            SizeF pagePoints = currentDocument.PageSizes[pageIndex];
            pdfX = (rendererPoint.X - pageBounds.Left) * pagePoints.Width / pageBounds.Width;
            pdfY = (rendererPoint.Y - pageBounds.Top) * pagePoints.Height / pageBounds.Height;
            return true;
        }

        /// <summary>
        /// Font first, then color; cancelling either leaves everything unchanged. On OK both become
        /// the defaults for new items and, if an item is selected, are applied to it as well.
        /// </summary>
        private void ChooseEditStyle()
        {
            using (FontDialog fontDialog = new FontDialog())
            using (ColorDialog colorDialog = new ColorDialog())
            {
                fontDialog.ShowColor = false;
                fontDialog.Font = new Font(editFontFamily, (float)editFontSize);
                if (fontDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                colorDialog.Color = editColor;
                if (colorDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                editFontFamily = fontDialog.Font.FontFamily.Name;
                // SizeInPoints is stored, so the value matches the point sizes StampPdf passes to
                // XFont.
                editFontSize = fontDialog.Font.SizeInPoints;
                editColor = colorDialog.Color;
                // A selected item takes the new style as well; with no selection only the defaults
                // change, which the status line reports.
                if (selectedEditableItem != null)
                {
                    selectedEditableItem.FontFamily = editFontFamily;
                    selectedEditableItem.FontSize = editFontSize;
                    selectedEditableItem.Color = editColor;
                    ApplyStyleToEditableControl(selectedEditableItem);
                    statusLabel.Text = "Selected item style changed.";
                }
                else
                {
                    statusLabel.Text = "Edit style set to " + editFontFamily + " " + editFontSize.ToString("0.#") + " pt.";
                }
            }
        }

        /// <summary>
        /// Labels take the whole font; panels restyle each child label with the item's family and
        /// size, replacing the fixed 8-point caption font CreateEditableControl gave a text field.
        /// </summary>
        private void ApplyStyleToEditableControl(EditablePdfItem item)
        {
            if (item == null || item.Control == null)
            {
                return;
            }
            if (item.Control is Label)
            {
                item.Control.Font = new Font(item.Mode == PendingEditMode.Signature ? "Segoe Script" : item.FontFamily, (float)item.FontSize, item.Mode == PendingEditMode.Signature ? FontStyle.Bold : FontStyle.Regular);
                item.Control.ForeColor = item.Color;
                return;
            }
            foreach (Control child in item.Control.Controls)
            {
                if (child is Label)
                {
                    child.Font = new Font(item.FontFamily, (float)item.FontSize);
                    child.ForeColor = item.Color;
                }
            }
        }

        /// <summary>
        /// Click-to-place: acts only while pendingEditMode is set and a file is open. The click
        /// becomes a page and point, the pending text is stamped there with the default style into
        /// a temp file, and that file is opened; no undo entry is recorded.
        /// </summary>
        private void HandlePdfMouseClick(object sender, MouseEventArgs eventArgs)
        {
            if (pendingEditMode == PendingEditMode.None || currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            if (eventArgs.Button != MouseButtons.Left)
            {
                return;
            }

            // Clicks between pages or outside the document give an invalid point and only set a
            // status message.
            PdfPoint point = pdfViewer.Renderer.PointToPdf(eventArgs.Location);
            if (!point.IsValid || point.Page < 0 || point.Page >= PageCount)
            {
                statusLabel.Text = "Click inside a PDF page.";
                return;
            }
            try
            {
                string outputPath = CreateTemporaryPdfPath("clearpdf-edit");
                StampPdf(currentPath, outputPath, point.Page, point.Location.X, point.Location.Y, pendingEditText, pendingEditMode);
                // The mode is saved before ClearPendingEdit resets it, for the status line.
                PendingEditMode completedMode = pendingEditMode;
                ClearPendingEdit();
                OpenPdfPath(outputPath);
                statusLabel.Text = completedMode == PendingEditMode.Signature ? "Signature stamp placed. Save As to keep the edited PDF." : "Text placed. Save As to keep the edited PDF.";
            }
            catch (Exception error)
            {
                // The pending edit is cleared on failure too, so the next click does not try it
                // again.
                ClearPendingEdit();
                ClearPdfDiagnostics.Log("error", "PDF edit failed", error.ToString());
                MessageBox.Show(this, "Clear PDF could not edit this PDF." + Environment.NewLine + error.Message, "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stamps straight into a temp copy of the current page at the next staggered spot, with
        /// the current edit style, and opens the result; this skips the overlay stage and the undo
        /// stack.
        /// </summary>
        private void ApplyEditToCurrentPage(PendingEditMode mode, string text, string imagePath)
        {
            if (currentDocument == null || string.IsNullOrEmpty(currentPath))
            {
                return;
            }
            try
            {
                string outputPath = CreateTemporaryPdfPath("clearpdf-edit");
                int targetPageIndex = Math.Max(0, CurrentPage - 1);
                int offset = editPlacementOffset;
                editPlacementOffset = (editPlacementOffset + 1) % 8;
                // x and y of -1 tell StampPdf to place by the offset: 72 plus 18 per step across
                // and 96 plus 32 per step down.
                StampPdf(currentPath, outputPath, targetPageIndex, -1, -1, text, mode, imagePath, offset, editFontFamily, editFontSize, editColor);
                // The offset is read after this step's advance and written back after the reopen,
                // so the cycle continues from here.
                int savedOffset = editPlacementOffset;
                OpenPdfPath(outputPath);
                editPlacementOffset = savedOffset;
                if (mode == PendingEditMode.Image)
                {
                    statusLabel.Text = "Image placed. Save As to keep the edited PDF.";
                }
                else if (mode == PendingEditMode.Signature)
                {
                    statusLabel.Text = "Signature stamp placed. Save As to keep the edited PDF.";
                }
                else if (mode == PendingEditMode.TextField)
                {
                    statusLabel.Text = "Text field placed. Save As to keep the edited PDF.";
                }
                else if (mode == PendingEditMode.CheckBox)
                {
                    statusLabel.Text = "Check box placed. Save As to keep the edited PDF.";
                }
                else
                {
                    statusLabel.Text = "Text placed. Save As to keep the edited PDF.";
                }
            }
            catch (Exception error)
            {
                ClearPdfDiagnostics.Log("error", "PDF edit failed", error.ToString());
                MessageBox.Show(this, "Clear PDF could not edit this PDF." + Environment.NewLine + error.Message, "Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shortest form: no image, offset 0 and the default style.
        /// </summary>
        internal static void StampPdf(string sourcePath, string outputPath, int pageIndex, float x, float y, string text, PendingEditMode mode)
        {
            StampPdf(sourcePath, outputPath, pageIndex, x, y, text, mode, "", 0);
        }

        /// <summary>
        /// Defaults the style to 12-point Segoe UI in near-black.
        /// </summary>
        internal static void StampPdf(string sourcePath, string outputPath, int pageIndex, float x, float y, string text, PendingEditMode mode, string imagePath, int placementOffset)
        {
            StampPdf(sourcePath, outputPath, pageIndex, x, y, text, mode, imagePath, placementOffset, "Segoe UI", 12, Color.FromArgb(24, 31, 36));
        }

        /// <summary>
        /// Opens the source with PdfSharp for modification, draws one item over the chosen page and
        /// saves to outputPath, leaving the source file as it was. Negative x or y selects
        /// automatic placement from placementOffset; otherwise the point is clamped 24 points
        /// inside each page edge.
        /// </summary>
        internal static void StampPdf(string sourcePath, string outputPath, int pageIndex, float x, float y, string text, PendingEditMode mode, string imagePath, int placementOffset, string fontFamily, double fontSize, Color color)
        {
            using (PdfSharp.Pdf.PdfDocument document = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify))
            {
                // The zero-based index is checked against the file actually opened and fails with
                // an exception the callers show to the user.
                if (pageIndex < 0 || pageIndex >= document.Pages.Count)
                {
                    throw new InvalidOperationException("Selected page is no longer available.");
                }

                PdfSharp.Pdf.PdfPage page = document.Pages[pageIndex];
                // Append draws over the existing page content instead of replacing it.
                using (XGraphics graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                {
                    double pageWidth = page.Width.Point;
                    double pageHeight = page.Height.Point;
                    double markerOffsetX = placementOffset * 18;
                    double markerOffsetY = placementOffset * 32;
                    // On a 612-point-wide page: x = -1 with offset 2 gives 108; x = 700 gives 588;
                    // x = 10 gives 24.
                    double markerX = x < 0 ? 72 + markerOffsetX : Math.Max(24, Math.Min(x, pageWidth - 24));
                    double markerY = y < 0 ? 96 + markerOffsetY : Math.Max(24, Math.Min(y, pageHeight - 24));
                    if (mode == PendingEditMode.Signature)
                    {
                        string signatureText = "Signed by " + text;
                        // Local time at the moment of stamping is printed under the name.
                        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                        XFont script = new XFont("Segoe Script", 17, XFontStyleEx.Bold);
                        XFont smallFont = new XFont("Segoe UI", 8, XFontStyleEx.Regular);
                        XPen pen = new XPen(XColor.FromArgb(59, 113, 159), 1);
                        XSolidBrush ink = new XSolidBrush(XColor.FromArgb(color.R, color.G, color.B));
                        XSolidBrush gray = new XSolidBrush(XColor.FromArgb(78, 87, 95));
                        // Box width is 260, narrowed toward 160 near the right edge, and the box
                        // is then pulled left or up if it still overflows. Example: markerX 588 on
                        // a 612-wide page gives width 160 and then markerX = 612 - 160 - 24 = 428.
                        double boxWidth = Math.Min(260, Math.Max(160, pageWidth - markerX - 24));
                        double boxHeight = 58;
                        if (markerX + boxWidth > pageWidth - 24)
                        {
                            markerX = Math.Max(24, pageWidth - boxWidth - 24);
                        }
                        if (markerY + boxHeight > pageHeight - 24)
                        {
                            markerY = Math.Max(24, pageHeight - boxHeight - 24);
                        }
                        graphics.DrawRectangle(pen, markerX, markerY, boxWidth, boxHeight);
                        graphics.DrawString(signatureText, script, ink, new XPoint(markerX + 12, markerY + 27));
                        graphics.DrawString(stamp, smallFont, gray, new XPoint(markerX + 12, markerY + 47));
                    }
                    else if (mode == PendingEditMode.Image)
                    {
                        // A missing image file throws, which fails the whole save or stamp.
                        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                        {
                            throw new FileNotFoundException("Image file was not found.", imagePath);
                        }
                        using (XImage image = XImage.FromFile(imagePath))
                        {
                            double maxWidth = Math.Min(260, pageWidth - markerX - 24);
                            double maxHeight = Math.Min(180, pageHeight - markerY - 24);
                            // Fits the image within 260 by 180, also bounded by the room to the
                            // right and below, keeping its aspect ratio with pixel counts as the
                            // unit. A 1000 by 500 pixel image at 72,96 on a letter page scales by
                            // min(0.26, 0.36) to 260 by 130.
                            double scale = Math.Min(maxWidth / image.PixelWidth, maxHeight / image.PixelHeight);
                            // No room at all, or an infinite ratio, falls back to one unit per
                            // pixel.
                            if (scale <= 0 || double.IsInfinity(scale))
                            {
                                scale = 1;
                            }
                            // Each side is at least 24 even for a very small image.
                            double width = Math.Max(24, image.PixelWidth * scale);
                            double height = Math.Max(24, image.PixelHeight * scale);
                            graphics.DrawImage(image, markerX, markerY, width, height);
                        }
                    }
                    else if (mode == PendingEditMode.TextField)
                    {
                        // The caption is drawn 6 points above the box in fixed 9-point gray Segoe
                        // UI; text fields do not use the item's chosen style.
                        XFont font = new XFont("Segoe UI", 9, XFontStyleEx.Regular);
                        XPen pen = new XPen(XColor.FromArgb(59, 113, 159), 1);
                        XSolidBrush ink = new XSolidBrush(XColor.FromArgb(78, 87, 95));
                        double width = Math.Min(220, pageWidth - markerX - 24);
                        double height = 28;
                        graphics.DrawString(text, font, ink, new XPoint(markerX, markerY - 6));
                        graphics.DrawRectangle(pen, markerX, markerY, width, height);
                    }
                    else if (mode == PendingEditMode.CheckBox)
                    {
                        // Check boxes take the chosen font and size, but the box and label colors
                        // are fixed.
                        XFont font = new XFont(fontFamily, fontSize, XFontStyleEx.Regular);
                        XPen pen = new XPen(XColor.FromArgb(59, 113, 159), 1.2);
                        XSolidBrush ink = new XSolidBrush(XColor.FromArgb(24, 31, 36));
                        graphics.DrawRectangle(pen, markerX, markerY, 16, 16);
                        graphics.DrawString(text, font, ink, new XPoint(markerX + 24, markerY + 13));
                    }
                    else
                    {
                        // Plain text uses the chosen font, size and color, with the anchor point
                        // as the text origin.
                        XFont font = new XFont(fontFamily, fontSize, XFontStyleEx.Regular);
                        XSolidBrush ink = new XSolidBrush(XColor.FromArgb(color.R, color.G, color.B));
                        graphics.DrawString(text, font, ink, new XPoint(markerX, markerY));
                    }
                }
                document.Save(outputPath);
            }
        }

        /// <summary>
        /// Builds a unique path in a temp folder under ClearPdfDiagnostics.AppDataDir: prefix, a
        /// dash, 32 hex digits from a new GUID, then .pdf. The folder is created if missing; the
        /// file itself is not created here.
        /// </summary>
        private static string CreateTemporaryPdfPath(string prefix)
        {
            string directory = Path.Combine(ClearPdfDiagnostics.AppDataDir, "temp");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, prefix + "-" + Guid.NewGuid().ToString("N") + ".pdf");
        }

        /// <summary>
        /// One page of 612 by 792 points, which is US Letter at 72 points per inch, painted white,
        /// with a title in the document info.
        /// </summary>
        internal static void CreateBlankPdfFile(string path)
        {
            using (PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument())
            {
                document.Info.Title = "Clear PDF document";
                PdfSharp.Pdf.PdfPage page = document.AddPage();
                page.Width = XUnit.FromPoint(612);
                page.Height = XUnit.FromPoint(792);
                using (XGraphics graphics = XGraphics.FromPdfPage(page))
                {
                    graphics.DrawRectangle(XBrushes.White, 0, 0, page.Width.Point, page.Height.Point);
                }
                document.Save(path);
            }
        }

        /// <summary>
        /// Callback for ApplyPageOperation and ApplyAdvancedPdfOperation: writes the new PDF to the
        /// given path and returns the status line to show; throwing aborts the operation.
        /// </summary>
        private delegate string PageOperation(string outputPath);

        /// <summary>
        /// Returns true for each zero-based source page index to keep.
        /// </summary>
        internal delegate bool PageSelection(int pageIndex);

        /// <summary>
        /// Overload without page rotation.
        /// </summary>
        internal static void CopyPages(string sourcePath, string outputPath, PageSelection selection, int insertBlankAfterPageIndex, bool insertBlankPage, int duplicatePageIndex)
        {
            CopyPages(sourcePath, outputPath, selection, insertBlankAfterPageIndex, insertBlankPage, duplicatePageIndex, -1);
        }

        /// <summary>
        /// Rebuilds a PDF page by page into a new document. For each source index in order it adds
        /// the page if selected, rotated first if it is the rotation target, then a blank page if
        /// it is the insert point, then the same page again if it is the duplicate target. A null
        /// selection keeps every page, and -1 for an index turns that step off.
        /// </summary>
        internal static void CopyPages(string sourcePath, string outputPath, PageSelection selection, int insertBlankAfterPageIndex, bool insertBlankPage, int duplicatePageIndex, int rotatePageIndex)
        {
            using (PdfSharp.Pdf.PdfDocument source = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import))
            using (PdfSharp.Pdf.PdfDocument output = new PdfSharp.Pdf.PdfDocument())
            {
                // Only the title is carried over from the source's document info.
                output.Info.Title = source.Info.Title;
                for (int index = 0; index < source.PageCount; index++)
                {
                    if (selection == null || selection(index))
                    {
                        PdfSharp.Pdf.PdfPage page = source.Pages[index];
                        if (index == rotatePageIndex)
                        {
                            // Adds 90 degrees to the stored rotation and wraps, so 270 becomes 0.
                            page.Rotate = (page.Rotate + 90) % 360;
                        }
                        output.Pages.Add(page);
                    }

                    // The blank copies width, height and rotation from the page it follows, so it
                    // has that page's shape.
                    if (insertBlankPage && index == insertBlankAfterPageIndex)
                    {
                        PdfSharp.Pdf.PdfPage blank = output.AddPage();
                        blank.Width = source.Pages[index].Width;
                        blank.Height = source.Pages[index].Height;
                        blank.Rotate = source.Pages[index].Rotate;
                    }

                    // The duplicate is added whether or not the selection kept the original.
                    if (index == duplicatePageIndex)
                    {
                        output.Pages.Add(source.Pages[index]);
                    }
                }
                // A selection that drops every page throws instead of writing an empty PDF.
                if (output.PageCount == 0)
                {
                    throw new InvalidOperationException("Page operation produced an empty PDF.");
                }
                output.Save(outputPath);
            }
        }

        /// <summary>
        /// Starts with every page of firstPath, then appends each non-blank additional path in
        /// array order. Any additional path that is missing or lacks a .pdf extension throws before
        /// anything is saved.
        /// </summary>
        internal static void MergePdfFiles(string firstPath, string[] additionalPaths, string outputPath)
        {
            using (PdfSharp.Pdf.PdfDocument output = new PdfSharp.Pdf.PdfDocument())
            {
                AppendPdf(output, firstPath);
                foreach (string path in additionalPaths)
                {
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        // The check covers only the additional files; firstPath is the open
                        // working file.
                        if (!File.Exists(path) || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Selected merge file is not a PDF: " + path);
                        }
                        AppendPdf(output, path);
                    }
                }
                if (output.PageCount == 0)
                {
                    throw new InvalidOperationException("Merge produced an empty PDF.");
                }
                output.Save(outputPath);
            }
        }

        /// <summary>
        /// Opens the file in import mode and adds each of its pages to output in order.
        /// </summary>
        private static void AppendPdf(PdfSharp.Pdf.PdfDocument output, string path)
        {
            using (PdfSharp.Pdf.PdfDocument source = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                for (int index = 0; index < source.PageCount; index++)
                {
                    output.Pages.Add(source.Pages[index]);
                }
            }
        }

        /// <summary>
        /// Parses comma-separated one-based pages and a-b ranges into zero-based indexes in
        /// first-seen order, skipping repeats. Returns false for an empty part, an unparsable
        /// number, a page outside 1..pageCount, a reversed range, or no pages at all. With 6 pages,
        /// 1-3,5,2 gives 0, 1, 2, 4, while 3-1 and 1,,2 give false.
        /// </summary>
        internal static bool TryParsePageRange(string text, int pageCount, out List<int> pages)
        {
            pages = new List<int>();
            if (string.IsNullOrWhiteSpace(text) || pageCount < 1)
            {
                return false;
            }
            HashSet<int> seen = new HashSet<int>();
            string[] parts = text.Split(new[] { ',' });
            foreach (string rawPart in parts)
            {
                string part = rawPart.Trim();
                if (part.Length == 0)
                {
                    return false;
                }
                // Only the first dash splits a range; -2 fails because its left side is empty, so
                // negative numbers are never read as pages.
                int dash = part.IndexOf('-');
                if (dash >= 0)
                {
                    int first;
                    int last;
                    if (!int.TryParse(part.Substring(0, dash).Trim(), out first) || !int.TryParse(part.Substring(dash + 1).Trim(), out last))
                    {
                        return false;
                    }
                    if (first < 1 || last < 1 || first > pageCount || last > pageCount || first > last)
                    {
                        return false;
                    }
                    for (int page = first; page <= last; page++)
                    {
                        int pageIndex = page - 1;
                        if (seen.Add(pageIndex))
                        {
                            pages.Add(pageIndex);
                        }
                    }
                }
                else
                {
                    int page;
                    if (!int.TryParse(part, out page) || page < 1 || page > pageCount)
                    {
                        return false;
                    }
                    int pageIndex = page - 1;
                    if (seen.Add(pageIndex))
                    {
                        pages.Add(pageIndex);
                    }
                }
            }
            return pages.Count > 0;
        }

        /// <summary>
        /// Opens the file with pdftron and returns the full names of valid fields of the given type
        /// in iteration order, or an empty list when there are none.
        /// </summary>
        internal static List<string> GetFormFieldNames(string sourcePath, Field.Type type)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            List<string> names = new List<string>();
            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                // InitSecurityHandler prepares the file's security handler before any reads; every
                // PDFDoc opened in this form does this first.
                document.InitSecurityHandler();
                FieldIterator iterator = document.GetFieldIterator();
                while (iterator.HasNext())
                {
                    Field field = iterator.Current();
                    // GetType here is pdftron's field kind, compared with the requested
                    // Field.Type.
                    if (field.IsValid() && field.GetType() == type)
                    {
                        names.Add(field.GetName());
                    }
                    iterator.Next();
                }
            }
            return names;
        }

        /// <summary>
        /// Sets a text field's value, regenerates its appearance so viewers show the new text, and
        /// saves a copy with unused objects removed. Throws when the name matches no text field.
        /// </summary>
        internal static void FillTextFormFieldFile(string sourcePath, string outputPath, string fieldName, string value)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                Field field = document.GetField(fieldName);
                if (!field.IsValid() || field.GetType() != Field.Type.e_text)
                {
                    throw new InvalidOperationException("Text field was not found: " + fieldName);
                }
                field.SetValue(value ?? "");
                field.RefreshAppearance();
                document.RefreshFieldAppearances();
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
        }

        /// <summary>
        /// Saves a copy with the named check box flipped, using the same appearance refresh and
        /// save options as FillTextFormFieldFile.
        /// </summary>
        internal static void ToggleCheckBoxFormFieldFile(string sourcePath, string outputPath, string fieldName)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                Field field = document.GetField(fieldName);
                if (!field.IsValid() || field.GetType() != Field.Type.e_check)
                {
                    throw new InvalidOperationException("Check box field was not found: " + fieldName);
                }
                // Flips from the current boolean value: checked becomes unchecked and the other
                // way round.
                field.SetValue(!field.GetValueAsBool());
                field.RefreshAppearance();
                document.RefreshFieldAppearances();
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
        }

        /// <summary>
        /// Calls pdftron's FlattenAnnotations with true and saves the result to outputPath with
        /// unused objects removed.
        /// </summary>
        internal static void FlattenFormFieldsFile(string sourcePath, string outputPath)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                document.FlattenAnnotations(true);
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
        }

        /// <summary>
        /// Places a width by height box near the top-left of the page in PDF user space, where y
        /// grows upward. Each slot moves 18 right and 28 down; x stays at least 48 and leaves 24 of
        /// right margin unless the page is too narrow. For 612 by 792, size 260 by 72 and slot 1, x
        /// is 90 and the top is 668, giving Rect(90, 596, 350, 668).
        /// </summary>
        private static Rect DefaultAnnotationRect(Page page, double width, double height, int slot)
        {
            double pw = page.GetPageWidth();
            double ph = page.GetPageHeight();
            double x = Math.Min(Math.Max(48, 72 + slot * 18), Math.Max(48, pw - width - 24));
            double y = Math.Min(Math.Max(48 + height, ph - 96 - slot * 28), Math.Max(48 + height, ph - 24));
            return new Rect(x, y - height, x + width, y);
        }

        /// <summary>
        /// Marks an annotation with custom data ClearPDF = 1, the tag DeleteClearPdfAnnotationsFile
        /// looks for, and sets the PDF print flag so it is printed.
        /// </summary>
        private static void TagClearPdfAnnotation(Annot annotation)
        {
            annotation.SetCustomData("ClearPDF", "1");
            annotation.SetFlag(Annot.Flag.e_print, true);
        }

        /// <summary>
        /// 32 by 32 note in slot 0, so it sits at the first staggered spot; the popup starts
        /// closed.
        /// </summary>
        internal static void AddNoteAnnotationFile(string sourcePath, string outputPath, int pageIndex, string contents)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                Page page = document.GetPage(pageIndex + 1);
                if (!page.IsValid())
                {
                    throw new InvalidOperationException("Selected page is no longer available.");
                }
                // GetPage takes a one-based number, hence pageIndex + 1 above.
                pdftron.PDF.Annots.Text note = pdftron.PDF.Annots.Text.Create(document.GetSDFDoc(), DefaultAnnotationRect(page, 32, 32, 0), contents ?? "");
                note.SetIcon(pdftron.PDF.Annots.Text.Icon.e_Note);
                note.SetOpen(false);
                // ColorPt with three components is an RGB color on a 0..1 scale, here a yellow.
                note.SetColor(new ColorPt(1, 0.82, 0.12), 3);
                TagClearPdfAnnotation(note);
                note.RefreshAppearance();
                page.AnnotPushBack(note);
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
        }

        /// <summary>
        /// 260 by 72 box in slot 1, with blue text at 12 points on a pale yellow fill.
        /// </summary>
        internal static void AddFreeTextAnnotationFile(string sourcePath, string outputPath, int pageIndex, string contents)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                Page page = document.GetPage(pageIndex + 1);
                if (!page.IsValid())
                {
                    throw new InvalidOperationException("Selected page is no longer available.");
                }
                pdftron.PDF.Annots.FreeText annotation = pdftron.PDF.Annots.FreeText.Create(document.GetSDFDoc(), DefaultAnnotationRect(page, 260, 72, 1));
                annotation.SetContents(contents ?? "");
                annotation.SetColor(new ColorPt(0.12, 0.32, 0.55), 3);
                annotation.SetInteriorColor(new ColorPt(1, 1, 0.88), 3);
                annotation.SetFontSize(12);
                TagClearPdfAnnotation(annotation);
                annotation.RefreshAppearance();
                page.AnnotPushBack(annotation);
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
        }

        /// <summary>
        /// 180 by 64 Draft stamp in slot 2, colored red and tagged like the other annotations.
        /// </summary>
        internal static void AddDraftStampAnnotationFile(string sourcePath, string outputPath, int pageIndex)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                Page page = document.GetPage(pageIndex + 1);
                if (!page.IsValid())
                {
                    throw new InvalidOperationException("Selected page is no longer available.");
                }
                pdftron.PDF.Annots.RubberStamp stamp = pdftron.PDF.Annots.RubberStamp.Create(document.GetSDFDoc(), DefaultAnnotationRect(page, 180, 64, 2), pdftron.PDF.Annots.RubberStamp.Icon.e_Draft);
                stamp.SetContents("Draft");
                stamp.SetColor(new ColorPt(0.85, 0.05, 0.05), 3);
                TagClearPdfAnnotation(stamp);
                stamp.RefreshAppearance();
                page.AnnotPushBack(stamp);
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
        }

        /// <summary>
        /// Returns how many tagged annotations it removed from the page, which may be zero; the
        /// copy is saved either way.
        /// </summary>
        internal static int DeleteClearPdfAnnotationsFile(string sourcePath, string outputPath, int pageIndex)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            int deleted = 0;
            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                Page page = document.GetPage(pageIndex + 1);
                if (!page.IsValid())
                {
                    throw new InvalidOperationException("Selected page is no longer available.");
                }
                // Walks indexes from last to first, so removing one does not shift the indexes
                // still to be visited.
                for (int index = page.GetNumAnnots() - 1; index >= 0; index--)
                {
                    Annot annotation = page.GetAnnot(index);
                    if (annotation.IsValid() && annotation.GetCustomData("ClearPDF") == "1")
                    {
                        page.AnnotRemove(index);
                        deleted++;
                    }
                }
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
            return deleted;
        }

        /// <summary>
        /// Searches every page in highlight mode so each hit fills highlights with the quads of the
        /// matched text, turns each quad into a bounding-box redaction, then applies them all in
        /// one Redactor call. Returns the number of boxes, which can exceed the number of matches
        /// when a match spans several quads.
        /// </summary>
        internal static int RedactFoundTextFile(string sourcePath, string outputPath, string text, string overlayText)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            ArrayList redactions = new ArrayList();
            using (PDFDoc document = new PDFDoc(sourcePath))
            using (TextSearch search = new TextSearch())
            using (Highlights highlights = new Highlights())
            {
                document.InitSecurityHandler();
                int mode = (int)TextSearch.SearchMode.e_highlight;
                // Searches pages 1 through the last page.
                if (!search.Begin(document, text, mode, 1, document.GetPageCount()))
                {
                    throw new InvalidOperationException("Text search could not start.");
                }
                int page_num = 0;
                string found_text = "";
                string ambient_str = "";
                // Run fills page_num, found_text and ambient_str on each hit; only the highlights
                // are used here.
                while (search.Run(ref page_num, ref found_text, ref ambient_str, highlights) == TextSearch.ResultCode.e_found)
                {
                    highlights.Begin(document);
                    while (highlights.HasNext())
                    {
                        int pageNumber = highlights.GetCurrentPageNumber();
                        double[] quads = highlights.GetCurrentQuads();
                        // Quads come as 8 numbers each, x and y for four corners; the loop stops
                        // before an incomplete group.
                        for (int offset = 0; offset + 7 < quads.Length; offset += 8)
                        {
                            // Bounding box of one quad: corners (10,20), (50,20), (50,32) and
                            // (10,32) give x 10..50 and y 20..32.
                            double minX = Math.Min(Math.Min(quads[offset + 0], quads[offset + 2]), Math.Min(quads[offset + 4], quads[offset + 6]));
                            double maxX = Math.Max(Math.Max(quads[offset + 0], quads[offset + 2]), Math.Max(quads[offset + 4], quads[offset + 6]));
                            double minY = Math.Min(Math.Min(quads[offset + 1], quads[offset + 3]), Math.Min(quads[offset + 5], quads[offset + 7]));
                            double maxY = Math.Max(Math.Max(quads[offset + 1], quads[offset + 3]), Math.Max(quads[offset + 5], quads[offset + 7]));
                            redactions.Add(new pdftron.PDF.Redactor.Redaction(pageNumber, new Rect(minX, minY, maxX, maxY), false, overlayText ?? ""));
                        }
                        highlights.Next();
                    }
                }
                // No boxes means no match; throwing here stops the caller from opening a copy or
                // recording undo.
                if (redactions.Count == 0)
                {
                    throw new InvalidOperationException("No matching text was found to redact.");
                }
                pdftron.PDF.Redactor.Appearance appearance = new pdftron.PDF.Redactor.Appearance();
                // Overlay text is drawn only when one was given; the caller always passes
                // Redacted.
                appearance.UseOverlayText = !string.IsNullOrEmpty(overlayText);
                appearance.RedactionOverlay = true;
                pdftron.PDF.Redactor.Redact(document, redactions, appearance);
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
            return redactions.Count;
        }

        /// <summary>
        /// Same search and boxes as RedactFoundTextFile, but redacts with no overlay and then
        /// writes the replacement over each box in Helvetica, one text run per box.
        /// </summary>
        internal static int ReplaceFoundTextVisuallyFile(string sourcePath, string outputPath, string searchText, string replacementText)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            ArrayList redactions = new ArrayList();
            // Boxes are kept here as well, because the text is written only after the redaction
            // pass has run.
            List<PdfReplacementLocation> replacementLocations = new List<PdfReplacementLocation>();

            using (PDFDoc document = new PDFDoc(sourcePath))
            using (TextSearch search = new TextSearch())
            using (Highlights highlights = new Highlights())
            {
                document.InitSecurityHandler();
                int mode = (int)TextSearch.SearchMode.e_highlight;
                if (!search.Begin(document, searchText, mode, 1, document.GetPageCount()))
                {
                    throw new InvalidOperationException("Text search could not start.");
                }

                int page_num = 0;
                string found_text = "";
                string ambient_str = "";
                while (search.Run(ref page_num, ref found_text, ref ambient_str, highlights) == TextSearch.ResultCode.e_found)
                {
                    highlights.Begin(document);
                    while (highlights.HasNext())
                    {
                        int pageNumber = highlights.GetCurrentPageNumber();
                        double[] quads = highlights.GetCurrentQuads();
                        for (int offset = 0; offset + 7 < quads.Length; offset += 8)
                        {
                            double minX = Math.Min(Math.Min(quads[offset + 0], quads[offset + 2]), Math.Min(quads[offset + 4], quads[offset + 6]));
                            double maxX = Math.Max(Math.Max(quads[offset + 0], quads[offset + 2]), Math.Max(quads[offset + 4], quads[offset + 6]));
                            double minY = Math.Min(Math.Min(quads[offset + 1], quads[offset + 3]), Math.Min(quads[offset + 5], quads[offset + 7]));
                            double maxY = Math.Max(Math.Max(quads[offset + 1], quads[offset + 3]), Math.Max(quads[offset + 5], quads[offset + 7]));
                            redactions.Add(new pdftron.PDF.Redactor.Redaction(pageNumber, new Rect(minX, minY, maxX, maxY), false, ""));
                            replacementLocations.Add(new PdfReplacementLocation { PageNumber = pageNumber, MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY });
                        }
                        highlights.Next();
                    }
                }

                if (redactions.Count == 0)
                {
                    throw new InvalidOperationException("No matching text was found to replace.");
                }

                pdftron.PDF.Redactor.Appearance appearance = new pdftron.PDF.Redactor.Appearance();
                appearance.UseOverlayText = false;
                appearance.RedactionOverlay = false;
                pdftron.PDF.Redactor.Redact(document, redactions, appearance);

                // Helvetica is one of the standard PDF Type 1 fonts, so no font file is needed to
                // use it.
                pdftron.PDF.Font font = pdftron.PDF.Font.Create(document, pdftron.PDF.Font.StandardType1Font.e_helvetica);
                foreach (PdfReplacementLocation location in replacementLocations)
                {
                    Page page = document.GetPage(location.PageNumber);
                    if (!page.IsValid())
                    {
                        continue;
                    }
                    // Font size is 72% of the box height within 6..18 points, centered vertically
                    // with at least 1 point below. A box 14 high gives size 10.08 placed 1.96
                    // above its bottom, and 1.5 right of its left edge.
                    double boxHeight = Math.Max(8, location.MaxY - location.MinY);
                    double fontSize = Math.Max(6, Math.Min(18, boxHeight * 0.72));
                    double x = location.MinX + 1.5;
                    double y = location.MinY + Math.Max(1, (boxHeight - fontSize) / 2.0);
                    using (ElementBuilder builder = new ElementBuilder())
                    using (ElementWriter writer = new ElementWriter())
                    {
                        // e_overlay places the new text on top of the page's existing content.
                        writer.Begin(page, ElementWriter.WriteMode.e_overlay, true);
                        writer.WriteElement(builder.CreateTextBegin(font, fontSize));
                        // An empty replacement would write a single space; the caller already
                        // rejects blank replacements.
                        Element text = builder.CreateUnicodeTextRun(replacementText.Length > 0 ? replacementText : " ");
                        // Identity text matrix with translation only: no scaling or rotation,
                        // origin at x, y on the page.
                        text.SetTextMatrix(1, 0, 0, 1, x, y);
                        text.GetGState().SetFillColor(new ColorPt(0, 0, 0));
                        writer.WriteElement(text);
                        writer.WriteElement(builder.CreateTextEnd());
                        writer.End();
                    }
                }

                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
            return replacementLocations.Count;
        }

        /// <summary>
        /// One match box; PageNumber is one-based, as pdftron's search reports it.
        /// </summary>
        private sealed class PdfReplacementLocation
        {
            internal int PageNumber;
            internal double MinX;
            internal double MinY;
            internal double MaxX;
            internal double MaxY;
        }

        /// <summary>
        /// One redaction on the zero-based page, converted to one-based for pdftron, with the
        /// overlay text drawn over it when one is given.
        /// </summary>
        internal static void RedactPageAreaFile(string sourcePath, string outputPath, int pageIndex, double x1, double y1, double x2, double y2, string overlayText)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                if (pageIndex < 0 || pageIndex >= document.GetPageCount())
                {
                    throw new InvalidOperationException("Selected page is no longer available.");
                }
                ArrayList redactions = new ArrayList();
                Rect area = new Rect(x1, y1, x2, y2);
                // Normalize orders the corners, so 300,140,72,72 redacts the same area as
                // 72,72,300,140.
                area.Normalize();
                redactions.Add(new pdftron.PDF.Redactor.Redaction(pageIndex + 1, area, false, overlayText ?? ""));

                pdftron.PDF.Redactor.Appearance appearance = new pdftron.PDF.Redactor.Appearance();
                appearance.UseOverlayText = !string.IsNullOrEmpty(overlayText);
                appearance.RedactionOverlay = true;
                pdftron.PDF.Redactor.Redact(document, redactions, appearance);
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
        }

        /// <summary>
        /// Requires exactly four comma-separated numbers, parsed with the current culture's number
        /// format, and a rectangle more than 0.01 wide and tall. 72,72,300,140 passes; 72,72,72,140
        /// fails for zero width.
        /// </summary>
        internal static bool TryParsePdfRectangle(string text, out double x1, out double y1, out double x2, out double y2)
        {
            x1 = y1 = x2 = y2 = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string[] parts = text.Split(new[] { ',' });
            if (parts.Length != 4)
            {
                return false;
            }
            if (!double.TryParse(parts[0].Trim(), out x1) ||
                !double.TryParse(parts[1].Trim(), out y1) ||
                !double.TryParse(parts[2].Trim(), out x2) ||
                !double.TryParse(parts[3].Trim(), out y2))
            {
                return false;
            }
            // The 0.01 tolerance rejects rectangles with no area before they reach the redactor.
            return Math.Abs(x2 - x1) > 0.01 && Math.Abs(y2 - y1) > 0.01;
        }

        /// <summary>
        /// Adds a signature field and a visible widget in slot 3 on the page, records reason,
        /// machine name and user name, and arms signing with the PFX; the signing itself happens
        /// during Save.
        /// </summary>
        internal static void SignPdfWithPfxFile(string sourcePath, string outputPath, int pageIndex, string pfxPath, string password, string reason)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }
            if (!File.Exists(pfxPath))
            {
                throw new FileNotFoundException("PFX certificate was not found.", pfxPath);
            }

            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                Page page = document.GetPage(pageIndex + 1);
                if (!page.IsValid())
                {
                    throw new InvalidOperationException("Selected page is no longer available.");
                }

                // The field name is ClearPDFSignature followed by the UTC time formatted as
                // yyyyMMddHHmmss.
                string fieldName = "ClearPDFSignature" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                DigitalSignatureField signatureField = document.CreateDigitalSignatureField(fieldName);
                signatureField.SetReason(reason ?? "Signed in Clear PDF");
                signatureField.SetLocation(Environment.MachineName);
                signatureField.SetContactInfo(Environment.UserName);

                pdftron.PDF.Annots.SignatureWidget widget = pdftron.PDF.Annots.SignatureWidget.Create(document, DefaultAnnotationRect(page, 260, 72, 3), signatureField);
                widget.SetContents("Signed in Clear PDF");
                // Tagged like the other annotations from this form, so Delete Clear PDF
                // Annotations on that page also removes this widget.
                widget.SetCustomData("ClearPDF", "1");
                widget.SetFlag(Annot.Flag.e_print, true);
                widget.RefreshAppearance();
                page.AnnotPushBack(widget);

                // Called after the widget is attached; the Save below then signs the file with the
                // certificate.
                signatureField.SignOnNextSave(pfxPath, password ?? "");
                document.Save(outputPath, pdftron.SDF.SDFDoc.SaveOptions.e_remove_unused);
            }
        }

        /// <summary>
        /// Lists name and reason for every signature field; fields holding a cryptographic
        /// signature are verified at the maximum security level and report verification, digest,
        /// trust and document status. Returns a fixed sentence when the file has no signature
        /// fields.
        /// </summary>
        internal static string GetSignatureStatusText(string sourcePath)
        {
            if (!ClearPdfAdvancedPdf.IsLicensed)
            {
                throw new InvalidOperationException(ClearPdfAdvancedPdf.Status);
            }

            StringBuilder builder = new StringBuilder();
            using (PDFDoc document = new PDFDoc(sourcePath))
            {
                document.InitSecurityHandler();
                // One options object serves every field in the loop.
                VerificationOptions options = new VerificationOptions(VerificationOptions.SignatureVerificationSecurityLevel.e_maximum);
                int count = 0;
                DigitalSignatureFieldIterator iterator = document.GetDigitalSignatureFieldIterator();
                while (iterator.HasNext())
                {
                    count++;
                    DigitalSignatureField signature = iterator.Current();
                    builder.AppendLine("Signature: " + signature.GetSignatureName());
                    builder.AppendLine("Reason: " + signature.GetReason());
                    // Unsigned fields are listed too, marked as not verified.
                    if (signature.HasCryptographicSignature())
                    {
                        VerificationResult verificationResult = signature.Verify(options);
                        builder.AppendLine("Verified: " + verificationResult.GetVerificationStatus());
                        builder.AppendLine("Digest: " + verificationResult.GetDigestStatusAsString());
                        builder.AppendLine("Trust: " + verificationResult.GetTrustStatusAsString());
                        builder.AppendLine("Document: " + verificationResult.GetDocumentStatusAsString());
                    }
                    else
                    {
                        builder.AppendLine("Verified: false");
                        builder.AppendLine("Reason: field has no cryptographic signature.");
                    }
                    builder.AppendLine();
                    iterator.Next();
                }
                // The count tells an empty report apart from one with fields.
                if (count == 0)
                {
                    return "No digital signature fields found.";
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Turns click-to-place off and restores the default cursor on the viewer.
        /// </summary>
        private void ClearPendingEdit()
        {
            pendingEditMode = PendingEditMode.None;
            pendingEditText = "";
            if (pdfViewer != null)
            {
                pdfViewer.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Prints through PdfiumViewer's print document in AdjustDpi mode after the system print
        /// dialog; Cancel prints nothing. Placed overlays are not printed, since they are not yet
        /// part of the document.
        /// </summary>
        private void PrintCurrentPdf()
        {
            if (currentDocument == null)
            {
                return;
            }
            using (PrintDocument printDocument = currentDocument.CreatePrintDocument(PdfPrintMode.AdjustDpi))
            using (PrintDialog printDialog = new PrintDialog())
            {
                printDialog.Document = printDocument;
                printDialog.UseEXDialog = true;
                if (printDialog.ShowDialog(this) == DialogResult.OK)
                {
                    printDocument.Print();
                }
            }
        }

        /// <summary>
        /// Non-numeric text is ignored silently; a number outside 1..PageCount only sets a status
        /// message.
        /// </summary>
        private void GoToTypedPage()
        {
            int page;
            if (!int.TryParse(pageJumpBox.Text, out page))
            {
                return;
            }

            if (page < 1 || page > PageCount)
            {
                statusLabel.Text = "Enter a page from 1 to " + PageCount + ".";
                UpdateControls();
                return;
            }

            GoToPage(page);
        }

        /// <summary>
        /// Clamps to 1..PageCount and stores that as activePage, then moves the renderer to the
        /// zero-based page and scrolls its outer bounds into view.
        /// </summary>
        private void GoToPage(int page)
        {
            if (currentDocument == null)
            {
                return;
            }

            int target = Math.Max(1, Math.Min(page, PageCount));
            activePage = target;
            int renderPage = target - 1;
            pdfViewer.Renderer.Page = renderPage;
            pdfViewer.Renderer.ScrollIntoView(pdfViewer.Renderer.GetOuterBounds(renderPage));
            UpdateControls();
        }

        /// <summary>
        /// Switches to manual zoom: leaves automatic fit, sets FitWidth mode, then overrides the
        /// zoom factor. Steps are 0.15 down to a floor of 0.25; from 100%, one step gives 85%.
        /// </summary>
        private void ZoomOut()
        {
            if (currentDocument == null)
            {
                return;
            }
            automaticFitMode = false;
            pdfViewer.ZoomMode = PdfViewerZoomMode.FitWidth;
            customZoom = Math.Max(0.25, customZoom - 0.15);
            pdfViewer.Renderer.Zoom = customZoom;
            statusLabel.Text = "Zoom " + Math.Round(customZoom * 100) + "%.";
            UpdateControls();
        }

        /// <summary>
        /// Steps of 0.15 up to a ceiling of 4.0; from 100%, one step gives 115%.
        /// </summary>
        private void ZoomIn()
        {
            if (currentDocument == null)
            {
                return;
            }
            automaticFitMode = false;
            pdfViewer.ZoomMode = PdfViewerZoomMode.FitWidth;
            customZoom = Math.Min(4.0, customZoom + 0.15);
            pdfViewer.Renderer.Zoom = customZoom;
            statusLabel.Text = "Zoom " + Math.Round(customZoom * 100) + "%.";
            UpdateControls();
        }

        /// <summary>
        /// Applies a fit mode and copies the renderer's resulting zoom into customZoom, so the next
        /// +/- step starts from the fitted size.
        /// </summary>
        private void SetZoomMode(PdfViewerZoomMode mode, bool automatic)
        {
            if (currentDocument == null)
            {
                return;
            }
            automaticFitMode = automatic;
            pdfViewer.ZoomMode = mode;
            customZoom = pdfViewer.Renderer.Zoom;
            statusLabel.Text = mode == PdfViewerZoomMode.FitBest ? "Fit page." : "Fit width.";
            UpdateControls();
        }

        /// <summary>
        /// Maximized windows fit the whole page. Otherwise a viewer area at least 1200 by 720 also
        /// fits the page, and anything smaller fits width. The viewer's own size is used when it
        /// has one; before layout the content panel's size stands in.
        /// </summary>
        private PdfViewerZoomMode DetermineAutomaticFitMode()
        {
            if (WindowState == FormWindowState.Maximized)
            {
                return PdfViewerZoomMode.FitBest;
            }

            Size usableClientSize = pdfViewer.ClientSize.Width > 0 && pdfViewer.ClientSize.Height > 0
                ? pdfViewer.ClientSize
                : contentPanel.ClientSize;
            bool fitsWithoutCompetingWithTheUserWindow = usableClientSize.Width >= 1200
                && usableClientSize.Height >= 720;
            if (!fitsWithoutCompetingWithTheUserWindow)
            {
                return PdfViewerZoomMode.FitWidth;
            }
            return PdfViewerZoomMode.FitBest;
        }

        /// <summary>
        /// Restarts the debounce. It is skipped in manual zoom, without a document, and for resizes
        /// during construction, before the timer exists.
        /// </summary>
        private void ScheduleAutomaticFit()
        {
            if (!automaticFitMode || currentDocument == null || autoFitTimer == null)
            {
                return;
            }
            // Stop then Start resets the countdown to the full 120 ms.
            autoFitTimer.Stop();
            autoFitTimer.Start();
        }

        /// <summary>
        /// Changes the mode only when it differs, so a resize that keeps the same mode leaves the
        /// zoom as it is.
        /// </summary>
        private void ApplyAutomaticFitMode()
        {
            if (!automaticFitMode || currentDocument == null)
            {
                return;
            }
            PdfViewerZoomMode desired = DetermineAutomaticFitMode();
            if (pdfViewer.ZoomMode != desired)
            {
                pdfViewer.ZoomMode = desired;
                customZoom = pdfViewer.Renderer.Zoom;
                UpdateControls();
            }
        }

        /// <summary>
        /// Turns the view only and leaves the file unchanged; Rotate Current Page Right And Keep
        /// writes a rotation into the file.
        /// </summary>
        private void RotateRight()
        {
            if (currentDocument == null)
            {
                return;
            }
            pdfViewer.Renderer.RotateRight();
            statusLabel.Text = "Rotated right.";
            UpdateControls();
        }

        /// <summary>
        /// direction is first, previous or next; anything but previous steps forward. A new or
        /// changed query reruns PdfiumViewer's search, case-insensitive and not whole-word,
        /// replaces all highlight markers and resets the index, so the first forward step selects
        /// match 1. With the same query, Find acts like Next.
        /// </summary>
        private void Search(string direction)
        {
            if (currentDocument == null)
            {
                return;
            }

            string query = searchBox.Text;
            if (string.IsNullOrWhiteSpace(query))
            {
                return;
            }

            if (currentMatches == null || !string.Equals(query, currentSearchQuery, StringComparison.Ordinal))
            {
                currentMatches = currentDocument.Search(query, false, false);
                currentMatchIndex = -1;
                currentSearchQuery = query;
                pdfViewer.Renderer.Markers.Clear();
                foreach (PdfMatch match in currentMatches.Items)
                {
                    foreach (PdfRectangle rectangle in currentDocument.GetTextBounds(match.TextSpan))
                    {
                        // Each text rectangle of every match gets a translucent yellow fill with
                        // an amber border.
                        pdfViewer.Renderer.Markers.Add(new PdfMarker(
                            match.Page,
                            rectangle.Bounds,
                            Color.FromArgb(90, 255, 214, 64),
                            Color.FromArgb(230, 174, 0),
                            1.0f));
                    }
                }
            }

            if (currentMatches.Items.Count == 0)
            {
                statusLabel.Text = "No matches.";
                return;
            }

            if (direction == "previous")
            {
                // From the first match, or before any, previous wraps to the last: with 3 matches
                // and index -1 it selects index 2.
                currentMatchIndex = currentMatchIndex <= 0 ? currentMatches.Items.Count - 1 : currentMatchIndex - 1;
            }
            else
            {
                // From the last match, a forward step wraps to index 0.
                currentMatchIndex = currentMatchIndex >= currentMatches.Items.Count - 1 ? 0 : currentMatchIndex + 1;
            }

            PdfMatch current = currentMatches.Items[currentMatchIndex];
            IList<PdfRectangle> bounds = currentDocument.GetTextBounds(current.TextSpan);
            // activePage comes straight from the match's zero-based page, keeping the page label
            // in step.
            activePage = Math.Max(1, Math.Min(PageCount, current.Page + 1));
            pdfViewer.Renderer.Page = current.Page;
            // Scrolls to the first rectangle of the match when the text has bounds, and to the
            // page itself otherwise.
            if (bounds.Count > 0)
            {
                pdfViewer.Renderer.ScrollIntoView(bounds[0]);
            }
            else
            {
                GoToPage(current.Page + 1);
            }
            statusLabel.Text = "Match " + (currentMatchIndex + 1) + " of " + currentMatches.Items.Count;
            UpdateControls();
        }

        /// <summary>
        /// Marks the click handled so the renderer skips its own link handling, then treats
        /// internal and external links here.
        /// </summary>
        private void HandleLinkClick(object sender, LinkClickEventArgs eventArgs)
        {
            eventArgs.Handled = true;
            if (eventArgs.Link.TargetPage.HasValue)
            {
                // TargetPage is zero-based, GoToPage one-based.
                GoToPage(eventArgs.Link.TargetPage.Value + 1);
                return;
            }
            if (!string.IsNullOrWhiteSpace(eventArgs.Link.Uri))
            {
                Uri uri;
                // Only absolute http, https or mailto URIs go on, and only after the user confirms
                // the full address.
                if (!Uri.TryCreate(eventArgs.Link.Uri, UriKind.Absolute, out uri) || !IsAllowedExternalLinkScheme(uri))
                {
                    statusLabel.Text = "Blocked unsupported external link.";
                    return;
                }
                DialogResult result = MessageBox.Show(this, uri.AbsoluteUri, "Open external link?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    Process.Start(ShellOpenStartInfo(uri.AbsoluteUri));
                }
            }
        }

        /// <summary>
        /// Compares the scheme with the framework's constants for http, https and mailto.
        /// </summary>
        internal static bool IsAllowedExternalLinkScheme(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto;
        }

        /// <summary>
        /// Shows the copy cursor for exactly one existing .pdf file at any time, or one image file
        /// while a document is open; anything else is refused.
        /// </summary>
        private void HandleDragEnter(object sender, DragEventArgs eventArgs)
        {
            if (!string.IsNullOrEmpty(GetSingleDroppedPdf(eventArgs)))
            {
                eventArgs.Effect = DragDropEffects.Copy;
            }
            else if (currentDocument != null && !string.IsNullOrEmpty(GetSingleDroppedImage(eventArgs)))
            {
                eventArgs.Effect = DragDropEffects.Copy;
            }
            else
            {
                eventArgs.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// A single PDF replaces the open document. A single image becomes an overlay at the drop
        /// point; the PDF test runs first, so a dropped PDF is never added as an image.
        /// </summary>
        private void HandleDragDrop(object sender, DragEventArgs eventArgs)
        {
            string pdfPath = GetSingleDroppedPdf(eventArgs);
            if (!string.IsNullOrEmpty(pdfPath))
            {
                OpenPdfPath(pdfPath);
                return;
            }

            string imagePath = GetSingleDroppedImage(eventArgs);
            if (currentDocument != null && !string.IsNullOrEmpty(imagePath))
            {
                // DragEventArgs X and Y are screen coordinates, so they are converted to the
                // renderer's client space first.
                Point point = pdfViewer.Renderer.PointToClient(new Point(eventArgs.X, eventArgs.Y));
                AddEditableItem(PendingEditMode.Image, "", imagePath, point);
            }
        }

        /// <summary>
        /// Returns the one dropped path when it exists and ends with .pdf in any case; an empty
        /// string for zero files, several files or any other file.
        /// </summary>
        private static string GetSingleDroppedPdf(DragEventArgs eventArgs)
        {
            if (!eventArgs.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return "";
            }
            string[] files = eventArgs.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length != 1)
            {
                return "";
            }
            if (!File.Exists(files[0]) || !files[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            return files[0];
        }

        /// <summary>
        /// Same single-file rule, with the extension lowercased and compared against .png, .jpg,
        /// .jpeg and .bmp.
        /// </summary>
        private static string GetSingleDroppedImage(DragEventArgs eventArgs)
        {
            if (!eventArgs.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return "";
            }
            string[] files = eventArgs.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length != 1 || !File.Exists(files[0]))
            {
                return "";
            }
            string extension = Path.GetExtension(files[0]).ToLowerInvariant();
            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".bmp")
            {
                return "";
            }
            return files[0];
        }

        /// <summary>
        /// Flows controls left to right in 34-pixel rows 42 pixels apart, starting at 14,10, and
        /// wraps when the next control would pass the usable width. Optional labels hide on narrow
        /// bars, search gets its own block, and the bar's height is set to fit the rows used.
        /// </summary>
        private void LayoutCommandBar()
        {
            // Usable width is the client width less 28 for the side margins, never under 360.
            int availableWidth = Math.Max(360, commandBar.ClientSize.Width - 28);
            int x = 14;
            int y = 10;
            int rowHeight = 34;
            int maxBottom = y + rowHeight;

            Action<int> EnsurePlacementSpace = delegate(int width)
            {
                // Wraps only when the row already holds something, so a control wider than a row
                // is still placed at the start of one.
                if (x > 14 && x + width > 14 + availableWidth)
                {
                    x = 14;
                    y += 42;
                    maxBottom = Math.Max(maxBottom, y + rowHeight);
                }
            };

            Action<Control, int, int> Place = delegate(Control control, int width, int height)
            {
                EnsurePlacementSpace(width);
                control.Visible = true;
                // Shorter controls are centered in the row: the 24-pixel page box sits 5 pixels
                // down.
                control.SetBounds(x, y + Math.Max(0, (rowHeight - height) / 2), width, height);
                x += width + 6;
                maxBottom = Math.Max(maxBottom, y + rowHeight);
            };
            // Space between groups, skipped at the start of a row so wrapped rows stay flush left.
            Action<int> Gap = delegate(int width)
            {
                if (x > 14)
                {
                    x += width;
                }
            };

            // The brand label shows from 720 usable pixels, the Edit label from 620, and the Find
            // label from 520.
            brandLabel.Visible = availableWidth >= 720;
            if (brandLabel.Visible)
            {
                Place(brandLabel, 112, 34);
            }
            Gap(6);

            Place(openButton, 82, 34);
            Place(newButton, 58, 34);
            Place(saveButton, 72, 34);

            Gap(8);
            editLabel.Visible = availableWidth >= 620;
            if (editLabel.Visible)
            {
                Place(editLabel, 34, 34);
            }
            Place(styleButton, 62, 34);
            Place(textButton, 82, 34);
            Place(signButton, 94, 34);
            Place(imageButton, 72, 34);
            Place(textFieldButton, 92, 34);
            Place(checkBoxButton, 92, 34);

            Gap(8);
            Place(previousButton, 58, 34);
            Place(pageLabel, 62, 34);
            Place(nextButton, 58, 34);

            Gap(8);
            Place(pageJumpBox, 46, 24);
            Place(pageJumpButton, 42, 34);

            Gap(8);
            Place(zoomOutButton, 36, 34);
            Place(zoomInButton, 36, 34);
            Place(fitWidthButton, 78, 34);
            Place(fitPageButton, 72, 34);
            Place(rotateButton, 68, 34);
            Place(printButton, 58, 34);
            Place(closeButton, 60, 34);

            // Search is a top-row utility. If it cannot fit on the first row, it moves
            // down with explicit spacing instead of painting over page/zoom controls.
            int labelWidth = 34;
            int findButtonWidth = 42;
            int previousButtonWidth = 44;
            int nextButtonWidth = 56;
            int controlGaps = 18;
            int minSearchWidth = 120;
            // The search block needs 236 to 420 pixels; if that does not fit after the zoom group,
            // it wraps to a new row.
            int searchBlockWidth = Math.Min(420, Math.Max(236, availableWidth));
            EnsurePlacementSpace(searchBlockWidth);
            // With the label hidden, the box starts at the block's x directly.
            searchLabel.Visible = availableWidth >= 520;
            if (searchLabel.Visible)
            {
                searchLabel.SetBounds(x, y, labelWidth, rowHeight);
                x += labelWidth + 4;
            }
            // Widths of Find, Prev and Next plus the gaps between them: 42 + 44 + 56 + 18 = 160.
            int reservedForButtons = findButtonWidth + previousButtonWidth + nextButtonWidth + controlGaps;
            // The box takes what is left on the row, kept between 120 and 300. With usable width
            // 1200 and the box starting at x 900: 14 + 1200 - 900 - 160 = 154.
            int searchBoxWidth = Math.Max(minSearchWidth, Math.Min(300, 14 + availableWidth - x - reservedForButtons));
            searchBox.SetBounds(x, y + 5, searchBoxWidth, 24);
            searchBox.Visible = true;
            x += searchBoxWidth + 6;
            searchButton.SetBounds(x, y, findButtonWidth, 34);
            searchButton.Visible = true;
            x += findButtonWidth + 4;
            searchPreviousButton.SetBounds(x, y, previousButtonWidth, 34);
            searchPreviousButton.Visible = true;
            x += previousButtonWidth + 4;
            searchNextButton.SetBounds(x, y, nextButtonWidth, 34);
            searchNextButton.Visible = true;

            // Bottom of the last row plus 10 of padding: one row gives 54, two rows give 96.
            int requiredHeight = maxBottom + 10;
            // Set only on change, because the Resize event it raises calls this method again.
            if (commandBar.Height != requiredHeight)
            {
                commandBar.Height = requiredHeight;
            }
            LayoutContentPanel();
        }

        /// <summary>
        /// Fills the space between the command bar's bottom and the status strip's top; while the
        /// strip's Top is still 0 the form's client height is used, and the height never drops
        /// below 1. The null checks cover calls made before the constructor has created all three
        /// controls.
        /// </summary>
        private void LayoutContentPanel()
        {
            if (contentPanel == null || commandBar == null || statusStrip == null)
            {
                return;
            }
            int top = commandBar.Bottom;
            int bottom = statusStrip.Top > 0 ? statusStrip.Top : ClientSize.Height;
            contentPanel.SetBounds(0, top, ClientSize.Width, Math.Max(1, bottom - top));
        }

        /// <summary>
        /// Card width is the panel width less 180, kept within 460..620, and its height is fixed at
        /// 320. It is centered but no closer than 24 to the left or 36 to the top: a 1000 by 700
        /// panel gives a 620-wide card at 190,190.
        /// </summary>
        private void LayoutWelcomePanel()
        {
            int width = Math.Min(620, Math.Max(460, welcomePanel.ClientSize.Width - 180));
            int height = 320;
            dropTargetPanel.Size = new Size(width, height);
            dropTargetPanel.Location = new Point(
                Math.Max(24, (welcomePanel.ClientSize.Width - width) / 2),
                Math.Max(36, (welcomePanel.ClientSize.Height - height) / 2));
        }

        /// <summary>
        /// Stacks title, hint, button and privacy note at fixed heights inside the card, each
        /// centered by equal side margins.
        /// </summary>
        private void LayoutWelcomeText()
        {
            welcomeTitleLabel.SetBounds(40, 72, dropTargetPanel.ClientSize.Width - 80, 54);
            welcomeHintLabel.SetBounds(56, 132, dropTargetPanel.ClientSize.Width - 112, 52);
            welcomeOpenButton.SetBounds((dropTargetPanel.ClientSize.Width - 128) / 2, 198, 128, 38);
            welcomePrivacyLabel.SetBounds(40, 248, dropTargetPanel.ClientSize.Width - 80, 28);
        }

        /// <summary>
        /// One-pixel light gray line on the last row of the bar.
        /// </summary>
        private void PaintCommandBarBottomBorder(object sender, PaintEventArgs eventArgs)
        {
            using (Pen border = new Pen(Color.FromArgb(222, 228, 233), 1))
            {
                eventArgs.Graphics.DrawLine(border, 0, commandBar.Height - 1, commandBar.Width, commandBar.Height - 1);
            }
        }

        /// <summary>
        /// Paints a soft shadow 3 pixels lower, a white card 4 pixels shorter than the panel so the
        /// shadow shows beneath it, a gray border, and a dashed blue outline 24 pixels inside.
        /// </summary>
        private void PaintDropZone(object sender, PaintEventArgs eventArgs)
        {
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(18, 15, 23, 42)))
            using (Pen border = new Pen(Color.FromArgb(204, 213, 221), 1))
            using (Pen accent = new Pen(Color.FromArgb(59, 113, 159), 2))
            {
                Rectangle shadowRect = dropTargetPanel.ClientRectangle;
                shadowRect.Offset(0, 3);
                shadowRect.Inflate(-1, -1);
                eventArgs.Graphics.FillRectangle(shadow, shadowRect);
                Rectangle zone = dropTargetPanel.ClientRectangle;
                zone.Width -= 1;
                zone.Height -= 4;
                eventArgs.Graphics.FillRectangle(Brushes.White, zone);
                eventArgs.Graphics.DrawRectangle(border, zone);
                accent.DashStyle = DashStyle.Dash;
                Rectangle inset = zone;
                inset.Inflate(-24, -24);
                eventArgs.Graphics.DrawRectangle(accent, inset);
            }
        }

        /// <summary>
        /// Recomputes the page label and every command's enabled state from the document, page,
        /// typed page and search state; it runs after nearly every action and on scroll, zoom and
        /// text changes.
        /// </summary>
        private void UpdateControls()
        {
            bool open = currentDocument != null;
            int page = CurrentPage;
            pageLabel.Text = open ? page + " / " + PageCount : "- / -";
            // The page box is overwritten with the current page only when it lacks focus, so
            // scrolling does not replace a number being typed.
            pageJumpBox.Text = open && !pageJumpBox.Focused ? Convert.ToString(page) : pageJumpBox.Text;
            bool validPage = open && IsTypedPageValid();
            bool hasQuery = open && !string.IsNullOrWhiteSpace(searchBox.Text);
            // Search stepping needs a query and more than one cached match; with a single match,
            // Find alone reaches it.
            bool canStepThroughResults = hasQuery && currentMatches != null && currentMatches.Items.Count > 1;
            previousButton.Enabled = open && page > 1;
            nextButton.Enabled = open && page < PageCount;
            saveButton.Enabled = open;
            editLabel.Enabled = open;
            styleButton.Enabled = open;
            textButton.Enabled = open;
            signButton.Enabled = open;
            imageButton.Enabled = open;
            textFieldButton.Enabled = open;
            checkBoxButton.Enabled = open;
            pageJumpBox.Enabled = open;
            pageJumpButton.Enabled = validPage;
            zoomOutButton.Enabled = open;
            zoomInButton.Enabled = open;
            fitWidthButton.Enabled = open;
            fitPageButton.Enabled = open;
            rotateButton.Enabled = open;
            printButton.Enabled = open;
            closeButton.Enabled = open;
            searchBox.Enabled = open;
            searchButton.Enabled = hasQuery;
            searchPreviousButton.Enabled = canStepThroughResults;
            searchNextButton.Enabled = canStepThroughResults;
        }

        /// <summary>
        /// True only for an integer within 1..PageCount while a document is open.
        /// </summary>
        private bool IsTypedPageValid()
        {
            if (currentDocument == null)
            {
                return false;
            }
            int page;
            return int.TryParse(pageJumpBox.Text, out page) && page >= 1 && page <= PageCount;
        }

        /// <summary>
        /// Bulk enable or disable when a document opens or closes; UpdateControls then refines
        /// page, search and Go states.
        /// </summary>
        private void SetDocumentControls(bool enabled)
        {
            saveButton.Enabled = enabled;
            editLabel.Enabled = enabled;
            styleButton.Enabled = enabled;
            textButton.Enabled = enabled;
            signButton.Enabled = enabled;
            imageButton.Enabled = enabled;
            textFieldButton.Enabled = enabled;
            checkBoxButton.Enabled = enabled;
            previousButton.Enabled = enabled;
            nextButton.Enabled = enabled;
            pageJumpBox.Enabled = enabled;
            pageJumpButton.Enabled = enabled;
            zoomOutButton.Enabled = enabled;
            zoomInButton.Enabled = enabled;
            fitWidthButton.Enabled = enabled;
            fitPageButton.Enabled = enabled;
            rotateButton.Enabled = enabled;
            printButton.Enabled = enabled;
            closeButton.Enabled = enabled;
            searchBox.Enabled = enabled;
            searchButton.Enabled = enabled && !string.IsNullOrWhiteSpace(searchBox.Text);
            searchPreviousButton.Enabled = enabled && currentMatches != null && currentMatches.Items.Count > 1;
            searchNextButton.Enabled = enabled && currentMatches != null && currentMatches.Items.Count > 1;
        }

        /// <summary>
        /// Ignores renderer pages outside the document and otherwise copies the zero-based renderer
        /// page into one-based activePage.
        /// </summary>
        private void SyncActivePageFromRenderer()
        {
            if (currentDocument == null || pdfViewer.Renderer.Page < 0 || pdfViewer.Renderer.Page >= PageCount)
            {
                return;
            }
            activePage = Math.Max(1, Math.Min(PageCount, pdfViewer.Renderer.Page + 1));
        }

        /// <summary>
        /// Names for screen readers, which cannot rely on short captions such as + or Go.
        /// </summary>
        private void ApplyAccessibilityNames()
        {
            openButton.AccessibleName = "Open PDF";
            newButton.AccessibleName = "New blank PDF";
            saveButton.AccessibleName = "Save PDF as";
            styleButton.AccessibleName = "Set edit style";
            textButton.AccessibleName = "Add text";
            signButton.AccessibleName = "Add signature stamp";
            imageButton.AccessibleName = "Add image";
            textFieldButton.AccessibleName = "Add text field";
            checkBoxButton.AccessibleName = "Add check box";
            previousButton.AccessibleName = "Previous page";
            nextButton.AccessibleName = "Next page";
            pageJumpBox.AccessibleName = "Page number";
            pageJumpButton.AccessibleName = "Go to page";
            zoomOutButton.AccessibleName = "Zoom out";
            zoomInButton.AccessibleName = "Zoom in";
            fitWidthButton.AccessibleName = "Fit width";
            fitPageButton.AccessibleName = "Fit page";
            rotateButton.AccessibleName = "Rotate right";
            printButton.AccessibleName = "Print PDF";
            closeButton.AccessibleName = "Close PDF";
            searchBox.AccessibleName = "Find text";
            searchButton.AccessibleName = "Find text";
            searchPreviousButton.AccessibleName = "Previous search result";
            searchNextButton.AccessibleName = "Next search result";
            pdfViewer.AccessibleName = "PDF document viewer";
        }

        /// <summary>
        /// Form-level keys. Ctrl+Shift+T is tested before Ctrl+T, because the Ctrl+T test would
        /// also match with Shift held. Delete is skipped while a text box is focused so it still
        /// edits text there, and Escape only acts while a click-to-place edit is pending.
        /// </summary>
        private void HandleShortcut(object sender, KeyEventArgs eventArgs)
        {
            if (eventArgs.Control && eventArgs.KeyCode == Keys.Z)
            {
                UndoDocumentChange();
                eventArgs.Handled = true;
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.Y)
            {
                RedoDocumentChange();
                eventArgs.Handled = true;
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.O)
            {
                OpenPdfDialog();
                eventArgs.Handled = true;
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.N)
            {
                CreateBlankPdf();
                eventArgs.Handled = true;
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.S)
            {
                SaveCurrentPdf();
                eventArgs.Handled = true;
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.F)
            {
                searchBox.Focus();
                eventArgs.Handled = true;
            }
            else if (eventArgs.Control && eventArgs.Shift && eventArgs.KeyCode == Keys.T)
            {
                BeginAddSignature();
                eventArgs.Handled = true;
            }
            else if (eventArgs.Control && eventArgs.KeyCode == Keys.T)
            {
                BeginAddText();
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.Escape && pendingEditMode != PendingEditMode.None)
            {
                ClearPendingEdit();
                statusLabel.Text = "Edit cancelled.";
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.Delete && !(ActiveControl is TextBox))
            {
                DeleteSelectedEditableItem();
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.PageDown)
            {
                // Page Down and Page Up go through GoToPage, which clamps at the ends and does
                // nothing without a document.
                GoToPage(CurrentPage + 1);
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.PageUp)
            {
                GoToPage(CurrentPage - 1);
                eventArgs.Handled = true;
            }
        }

        /// <summary>
        /// Small modal dialog returning the text on OK and null on Cancel or close; callers treat
        /// null as cancel and decide themselves whether empty text counts. Enter and Escape map to
        /// OK and Cancel through AcceptButton and CancelButton.
        /// </summary>
        private string PromptForText(string title, string prompt, string defaultText)
        {
            using (Form dialog = new Form())
            using (Label label = CreateLabel(prompt, 9, FontStyle.Regular, Color.FromArgb(45, 55, 62), ContentAlignment.MiddleLeft))
            using (TextBox textBox = new TextBox())
            using (Button ok = CreateCommandButton("OK", true, delegate { dialog.DialogResult = DialogResult.OK; }))
            using (Button cancel = CreateCommandButton("Cancel", false, delegate { dialog.DialogResult = DialogResult.Cancel; }))
            {
                dialog.Text = title;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(420, 138);
                dialog.BackColor = Color.White;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                label.SetBounds(16, 16, 388, 24);
                textBox.SetBounds(16, 48, 388, 26);
                textBox.Font = new Font("Segoe UI", 10F);
                textBox.Text = defaultText ?? "";
                ok.SetBounds(236, 92, 78, 32);
                cancel.SetBounds(326, 92, 78, 32);
                dialog.Controls.Add(label);
                dialog.Controls.Add(textBox);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                // Focus and select-all run on Load, once the text box can take focus, so typing
                // replaces the default text.
                dialog.Load += delegate
                {
                    textBox.Focus();
                    textBox.SelectAll();
                };
                // Reading textBox.Text here works because the using blocks dispose the controls
                // only after the return value is taken.
                DialogResult result = dialog.ShowDialog(this);
                return result == DialogResult.OK ? textBox.Text : null;
            }
        }

        /// <summary>
        /// Same dialog with masked input and no default; the text is returned as typed, without
        /// trimming.
        /// </summary>
        private string PromptForSecret(string title, string prompt)
        {
            using (Form dialog = new Form())
            using (Label label = CreateLabel(prompt, 9, FontStyle.Regular, Color.FromArgb(45, 55, 62), ContentAlignment.MiddleLeft))
            using (TextBox textBox = new TextBox())
            using (Button ok = CreateCommandButton("OK", true, delegate { dialog.DialogResult = DialogResult.OK; }))
            using (Button cancel = CreateCommandButton("Cancel", false, delegate { dialog.DialogResult = DialogResult.Cancel; }))
            {
                dialog.Text = title;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(420, 138);
                dialog.BackColor = Color.White;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                label.SetBounds(16, 16, 388, 24);
                textBox.SetBounds(16, 48, 388, 26);
                textBox.Font = new Font("Segoe UI", 10F);
                // Masks the characters with the system password character.
                textBox.UseSystemPasswordChar = true;
                ok.SetBounds(236, 92, 78, 32);
                cancel.SetBounds(326, 92, 78, 32);
                dialog.Controls.Add(label);
                dialog.Controls.Add(textBox);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                dialog.Load += delegate { textBox.Focus(); };
                DialogResult result = dialog.ShowDialog(this);
                return result == DialogResult.OK ? textBox.Text : null;
            }
        }

        /// <summary>
        /// Only the first argument counts; surrounding quotes are stripped before the existence and
        /// extension checks.
        /// </summary>
        private static string ResolveLaunchPdf(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return "";
            }
            string candidate = args[0].Trim('"');
            if (!File.Exists(candidate) || !candidate.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            return candidate;
        }

        /// <summary>
        /// Creates the log folder if it is missing, so the shell always has a folder to open.
        /// </summary>
        private void OpenLogsFolder()
        {
            Directory.CreateDirectory(ClearPdfDiagnostics.LogDir);
            Process.Start(ShellOpenStartInfo(ClearPdfDiagnostics.LogDir));
        }

        /// <summary>
        /// Mono's shell execute cannot open a folder or a URL on Linux, so there the target is handed
        /// to the desktop's opener, xdg-open, instead.
        /// </summary>
        private static ProcessStartInfo ShellOpenStartInfo(string target)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The target is wrapped in quotes so a path with spaces stays a single argument.
                return new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false };
            }
            // Elsewhere the shell opens the target with its associated program.
            return new ProcessStartInfo(target) { UseShellExecute = true };
        }

        private void ShowAbout()
        {
            MessageBox.Show(this, "Clear PDF" + Environment.NewLine + "Native Windows PDF reader using PDFium.", "About Clear PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Releases the loaded document when the window closes, before the base class finishes
        /// closing.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs eventArgs)
        {
            CloseLoadedDocument();
            base.OnFormClosed(eventArgs);
        }
    }
}
