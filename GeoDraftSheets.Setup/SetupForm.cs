/*
 * Windows Forms installer window that lists detected AutoCAD-family products in a grid, lets the
 * user tick which ones to install, and runs detection and installation on background tasks while
 * reporting through a status strip and a timestamped log. Each DetectedProduct's Selected flag
 * holds the choice: grid rows carry their product in Tag, and the checkbox handler writes back to
 * it. The busy flag, changed only through SetBusy, disables controls, makes every action handler
 * return early and cancels closing. The filling flag mutes the checkbox handler while FillProducts
 * rebuilds the rows. Demo mode turns off every action that touches the machine and enables
 * CapturePreview for an off-screen screenshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GeoDraftSheets.Setup
{
    public sealed class SetupForm : Form
    {
        private static readonly Color Ink = Color.FromArgb(28, 49, 56);
        private static readonly Color Accent = Color.FromArgb(0, 104, 110);
        /// <summary>
        /// When true, RefreshProducts, BrowseProduct, InstallSelected and OpenGuide return at once,
        /// and UpdateButtons keeps their buttons disabled.
        /// </summary>
        private readonly bool demo;
        /// <summary>
        /// Rows are built in list order, so a row index equals a list index; BrowseProduct relies
        /// on this to select the row it just added or replaced.
        /// </summary>
        private List<DetectedProduct> products;
        private bool busy;
        /// <summary>
        /// True only while FillProducts repopulates the grid, so OnProductChecked ignores cell
        /// events raised by the rebuild itself.
        /// </summary>
        private bool filling;
        /// <summary>
        /// Optional explicit guide location; FindGuide checks it first, and the guide button is
        /// enabled if the file exists, even before any install.
        /// </summary>
        public string GuidePdfPath { get; set; }

        private readonly DataGridView productsGrid = new DataGridView();
        private readonly Label details = new Label();
        private readonly Label status = new Label();
        private readonly TextBox log = new TextBox();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button refresh = new Button();
        private readonly Button browse = new Button();
        private readonly Button install = new Button();
        private readonly Button openPdf = new Button();
        private readonly Button close = new Button();
        /// <summary>
        /// Folders returned by the last successful install, replaced as a whole each time;
        /// FindGuide searches them for a PDF, and a non-empty list enables the guide button.
        /// </summary>
        private readonly List<string> installedBundles = new List<string>();

        /// <summary>
        /// A null product list becomes an empty one, so the rest of the class can enumerate it
        /// without null checks.
        /// </summary>
        public SetupForm(List<DetectedProduct> products, bool demo = false)
        {
            this.products = products ?? new List<DetectedProduct>();
            this.demo = demo;
            Text = "ГеоДрафт · Демо на 15 дней · " + Program.Version;
            Font = new Font("Segoe UI", 9.5F);
            ForeColor = Ink;
            BackColor = Color.FromArgb(247, 249, 250);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1120, 810);
            MinimumSize = new Size(980, 760);
            StartPosition = FormStartPosition.CenterScreen;

            // The grid columns must exist before FillProducts adds rows, so this order is
            // required.
            BuildInterface();
            FillProducts();
            FormClosing += OnFormClosing;
            if (demo)
            {
                SetStatus("Предпросмотр установщика. Поиск и установка отключены.", false);
                AppendLog("Демонстрационные данные. Изменения на компьютере не выполняются.");
            }
            else
            {
                SetStatus("Выберите продукты и нажмите «Установить / обновить».", false);
                AppendLog("Установка ещё не запущена. Проверьте найденные продукты и закройте AutoCAD перед установкой.");
            }
        }

        /// <summary>
        /// Builds an 11-row, single-column table: header, steps hint, search buttons, product grid,
        /// details, status, progress, log caption, log, spacer, footer. The grid and log rows take
        /// 60% and 40% of the height the fixed rows leave.
        /// </summary>
        private void BuildInterface()
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 11,
                Padding = new Padding(24, 18, 24, 16),
                Margin = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The first three rows are fixed at 76, 48 and 42 px for the header, steps line and
            // action bar.
            foreach (float height in new[] { 76, 48, 42 })
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Controls.Add(layout);

            // Inside the header, the subtitle docks to the bottom and the title to the top, so the
            // two labels do not overlap at any panel height.
            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Ink, Padding = new Padding(18, 10, 18, 10), Margin = Padding.Empty };
            header.Controls.Add(new Label
            {
                Text = "AutoCAD и Civil 3D · 2024–2027 · x64 · " + (Program.IsElevated ? "для всех пользователей" : "для текущего пользователя"),
                Dock = DockStyle.Bottom,
                Height = 23,
                ForeColor = Color.FromArgb(201, 222, 226),
                BackColor = Color.Transparent
            });
            header.Controls.Add(new Label
            {
                Text = "ГеоДрафт · Демо на 15 дней · " + Program.Version,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 19F, FontStyle.Bold),
                Height = 35,
                ForeColor = Color.White,
                BackColor = Color.Transparent
            });
            layout.Controls.Add(header, 0, 0);

            layout.Controls.Add(new Label
            {
                Text = "1. Выберите продукты     2. Закройте AutoCAD / Civil 3D     3. Установите ГеоДрафт",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                AutoEllipsis = true
            }, 0, 1);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            ConfigureButton(refresh, "Обновить поиск", 156);
            ConfigureButton(browse, "Выбрать папку AutoCAD…", 230);
            // RefreshProducts catches its own exceptions, so awaiting it in an async void handler
            // does not let errors escape to the message loop.
            refresh.Click += async delegate { await RefreshProducts(); };
            browse.Click += delegate { BrowseProduct(); };
            actions.Controls.Add(refresh);
            actions.Controls.Add(browse);
            actions.Controls.Add(new Label { Text = "Если продукт не найден автоматически", AutoSize = true, Margin = new Padding(9, 9, 0, 0), ForeColor = Color.FromArgb(88, 106, 112) });
            layout.Controls.Add(actions, 0, 2);

            productsGrid.Dock = DockStyle.Fill;
            productsGrid.AccessibleName = "Найденные продукты AutoCAD и Civil 3D";
            productsGrid.Margin = Padding.Empty;
            productsGrid.BackgroundColor = Color.White;
            productsGrid.BorderStyle = BorderStyle.FixedSingle;
            productsGrid.AllowUserToAddRows = false;
            productsGrid.AllowUserToDeleteRows = false;
            productsGrid.AllowUserToResizeRows = false;
            productsGrid.AutoGenerateColumns = false;
            productsGrid.RowHeadersVisible = false;
            productsGrid.MultiSelect = false;
            productsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            productsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            productsGrid.ColumnHeadersHeight = 42;
            productsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            productsGrid.EnableHeadersVisualStyles = false;
            productsGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 238, 240);
            productsGrid.ColumnHeadersDefaultCellStyle.ForeColor = Ink;
            productsGrid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            productsGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(217, 236, 239);
            productsGrid.DefaultCellStyle.SelectionForeColor = Ink;
            productsGrid.DefaultCellStyle.Padding = new Padding(5, 0, 5, 0);
            productsGrid.RowTemplate.Height = 37;
            productsGrid.GridColor = Color.FromArgb(222, 229, 232);
            // The checkbox must stay at index 0: FillProducts, OnProductChecked and
            // CanInstall-based read-only handling all address Cells[0] and ColumnIndex 0.
            productsGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "", Width = 38, MinimumWidth = 38, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, SortMode = DataGridViewColumnSortMode.NotSortable });
            AddTextColumn("Name", "Продукт", 190f, 150);
            AddTextColumn("Year", "Год", 55f, 52);
            AddTextColumn("HostVersion", "Версия сборки", 140f, 105);
            AddTextColumn("Runtime", ".NET", 100f, 76);
            AddTextColumn("Installed", "ГеоДрафт установлен", 145f, 130);
            AddTextColumn("State", "Готовность", 200f, 160);
            // Commits a checkbox edit as soon as it is clicked, so CellValueChanged fires
            // immediately instead of when the cell loses focus.
            productsGrid.CurrentCellDirtyStateChanged += delegate { if (productsGrid.IsCurrentCellDirty) productsGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            productsGrid.CellValueChanged += OnProductChecked;
            productsGrid.SelectionChanged += delegate { UpdateDetails(); };
            layout.Controls.Add(productsGrid, 0, 3);

            details.Dock = DockStyle.Fill;
            details.Padding = new Padding(2, 9, 2, 0);
            details.Margin = Padding.Empty;
            details.AutoEllipsis = true;
            details.ForeColor = Color.FromArgb(72, 91, 99);
            layout.Controls.Add(details, 0, 4);

            status.Dock = DockStyle.Fill;
            status.Padding = new Padding(10, 7, 10, 5);
            status.Margin = new Padding(0, 0, 0, 5);
            status.BackColor = Color.FromArgb(230, 238, 240);
            status.Font = new Font(Font, FontStyle.Bold);
            status.AutoEllipsis = true;
            layout.Controls.Add(status, 0, 5);

            progress.Dock = DockStyle.Fill;
            progress.Margin = Padding.Empty;
            progress.Style = ProgressBarStyle.Continuous;
            layout.Controls.Add(progress, 0, 6);

            layout.Controls.Add(new Label { Text = "Журнал установки", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(0, 0, 0, 4) }, 0, 7);

            log.Dock = DockStyle.Fill;
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Both;
            log.WordWrap = false;
            log.BackColor = Color.White;
            log.BorderStyle = BorderStyle.FixedSingle;
            log.Margin = Padding.Empty;
            log.Font = new Font("Consolas", 9F);
            layout.Controls.Add(log, 0, 8);

            // With right-to-left flow, the first control added sits rightmost: Close, then
            // Install, then the PDF button.
            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 6, 0, 0) };
            ConfigureButton(close, "Закрыть", 105);
            ConfigureButton(install, "Установить / обновить", 220);
            ConfigureButton(openPdf, "Открыть руководство PDF", 237);
            install.BackColor = Accent;
            install.ForeColor = Color.White;
            install.FlatAppearance.BorderColor = Accent;
            install.Font = new Font(Font, FontStyle.Bold);
            close.Click += delegate { Close(); };
            install.Click += async delegate { await InstallSelected(); };
            openPdf.Click += delegate { OpenGuide(); };
            footer.Controls.Add(close);
            footer.Controls.Add(install);
            footer.Controls.Add(openPdf);
            layout.Controls.Add(footer, 0, 10);
            // Escape triggers Close, which OnFormClosing still refuses while an operation is
            // running.
            CancelButton = close;
        }

        /// <summary>
        /// Shared flat styling for every button; the install button's accent colours are applied
        /// afterwards and override the white background and grey border.
        /// </summary>
        private void ConfigureButton(Button button, string text, int width)
        {
            button.Text = text;
            button.Width = width;
            button.Height = 34;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(182, 198, 203);
            button.BackColor = Color.White;
            button.UseVisualStyleBackColor = false;
            button.Margin = new Padding(0, 0, 8, 0);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Text columns are read-only, so the checkbox is the only editable cell. Fill weights are
        /// shares of the width left after the fixed 38 px checkbox column: weights total 830, so
        /// the product name gets 190/830, about 23%, subject to each minimum width.
        /// </summary>
        private void AddTextColumn(string name, string title, float weight, int minWidth)
        {
            productsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = title,
                ReadOnly = true,
                FillWeight = weight,
                MinimumWidth = minWidth,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }

        /// <summary>
        /// A product is installable only if it is supported, has no problem text, and either has no
        /// machine-wide plugin or the process is elevated. A supported, problem-free product with a
        /// machine-wide plugin in a non-elevated run returns false.
        /// </summary>
        private static bool CanInstall(DetectedProduct product)
        {
            return product.Supported && string.IsNullOrWhiteSpace(product.Problem) &&
                   (!product.MachinePluginPresent || Program.IsElevated);
        }

        /// <summary>
        /// Checks are ordered to match CanInstall, so "ready" is returned exactly when CanInstall
        /// is true. Any problem text wins over the elevation message, which wins over the
        /// supported/unsupported verdict.
        /// </summary>
        private static string ProductState(DetectedProduct product)
        {
            if (!string.IsNullOrWhiteSpace(product.Problem)) return product.Problem;
            if (product.MachinePluginPresent && !Program.IsElevated)
                return "Для обновления запустите EXE от имени администратора";
            return product.Supported ? "Готов к установке" : "Не поддерживается";
        }

        /// <summary>
        /// Rebuilds every row from the products list, and the details and buttons are refreshed
        /// afterwards.
        /// </summary>
        private void FillProducts()
        {
            filling = true;
            try
            {
                productsGrid.Rows.Clear();
                foreach (DetectedProduct product in products)
                {
                    // Clears any selection on a product that cannot be installed, so a stale tick
                    // cannot carry over into InstallSelected.
                    if (!CanInstall(product)) product.Selected = false;
                    string state = ProductState(product);
                    // Values are passed in column order: checkbox, name, year, host version,
                    // runtime, installed version, state. A year of 0 or less shows a dash.
                    int index = productsGrid.Rows.Add(
                        product.Selected,
                        product.Name,
                        product.Year > 0 ? product.Year.ToString() : "—",
                        Display(product.HostVersion),
                        Display(product.Runtime),
                        string.IsNullOrWhiteSpace(product.InstalledPluginVersion) ? "Не установлен" : product.InstalledPluginVersion,
                        state);
                    DataGridViewRow row = productsGrid.Rows[index];
                    // Links the row to its product object; OnProductChecked and UpdateDetails read
                    // it back from Tag.
                    row.Tag = product;
                    // Non-installable rows get a read-only checkbox and brown text, so they cannot
                    // be ticked from the grid.
                    row.Cells[0].ReadOnly = !CanInstall(product);
                    // Every cell shares one tooltip with the name, state and install folder, so
                    // the full path is visible even when the details label is truncated.
                    foreach (DataGridViewCell cell in row.Cells) cell.ToolTipText = product.Name + Environment.NewLine + state + Environment.NewLine + product.InstallPath;
                    if (!CanInstall(product)) row.DefaultCellStyle.ForeColor = Color.FromArgb(126, 103, 82);
                }
            }
            finally { filling = false; }
            UpdateDetails();
            UpdateButtons();
        }

        /// <summary>
        /// Blank, whitespace or null values display as an em dash.
        /// </summary>
        private static string Display(string value) { return string.IsNullOrWhiteSpace(value) ? "—" : value; }

        /// <summary>
        /// Only checkbox changes on real rows count. The stored flag requires both CanInstall and a
        /// cell value that is actually true; a null or non-bool value counts as unticked.
        /// </summary>
        private void OnProductChecked(object sender, DataGridViewCellEventArgs args)
        {
            if (filling || args.RowIndex < 0 || args.ColumnIndex != 0) return;
            DataGridViewRow row = productsGrid.Rows[args.RowIndex];
            DetectedProduct product = row.Tag as DetectedProduct;
            if (product == null) return;
            product.Selected = CanInstall(product) && row.Cells[0].Value is bool && (bool)row.Cells[0].Value;
            UpdateButtons();
        }

        /// <summary>
        /// Uses the current row, which is null when the grid is empty; the hint then tells the user
        /// to pick an acad.exe folder manually.
        /// </summary>
        private void UpdateDetails()
        {
            DetectedProduct product = productsGrid.CurrentRow == null ? null : productsGrid.CurrentRow.Tag as DetectedProduct;
            if (product == null)
            {
                details.Text = "Продукты не найдены. Нажмите «Выбрать папку AutoCAD…» и укажите папку с acad.exe.";
                return;
            }
            // For installable products, the last line shows the target plugin root, which depends
            // on elevation: Program Files for all users, APPDATA for the current user. Otherwise
            // it shows the state reason.
            details.Text = Display(product.Name) + Environment.NewLine +
                "Папка: " + Display(product.InstallPath) + Environment.NewLine +
                "Сборка: " + Display(product.HostVersion) + "    Среда: " + Display(product.Runtime) + Environment.NewLine +
                (CanInstall(product) ? (Program.IsElevated ? "Папка ГеоДрафта: %ProgramFiles%\\Autodesk\\ApplicationPlugins" : "Папка ГеоДрафта: %APPDATA%\\Autodesk\\ApplicationPlugins") : ProductState(product));
        }

        /// <summary>
        /// Install needs at least one product that is both ticked and still installable. The guide
        /// button depends only on installed bundles or an existing GuidePdfPath; whether a PDF is
        /// actually found is decided later by OpenGuide.
        /// </summary>
        private void UpdateButtons()
        {
            refresh.Enabled = !busy && !demo;
            browse.Enabled = !busy && !demo;
            productsGrid.Enabled = !busy;
            install.Enabled = !busy && !demo && products.Any(p => p.Selected && CanInstall(p));
            close.Enabled = !busy;
            openPdf.Enabled = !busy && !demo && (installedBundles.Count > 0 || (!string.IsNullOrWhiteSpace(GuidePdfPath) && File.Exists(GuidePdfPath)));
        }

        /// <summary>
        /// While busy, the bar runs as a marquee and is reset to 0. On return it becomes continuous
        /// without touching Value, so the 100 set by a successful install stays visible and a
        /// failed run shows an empty bar.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            progress.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            progress.MarqueeAnimationSpeed = value ? 24 : 0;
            if (value) progress.Value = 0;
            UseWaitCursor = value;
            UpdateButtons();
        }

        /// <summary>
        /// Error messages use an orange background and brown text; normal messages use the neutral
        /// strip colours.
        /// </summary>
        private void SetStatus(string text, bool error)
        {
            status.Text = text;
            status.BackColor = error ? Color.FromArgb(255, 237, 226) : Color.FromArgb(230, 238, 240);
            status.ForeColor = error ? Color.FromArgb(139, 58, 25) : Ink;
        }

        /// <summary>
        /// Also called from the background install task as its log callback, so off-thread calls
        /// are re-posted to the UI thread. The disposal check stops posting to a form that has
        /// already closed.
        /// </summary>
        private void AppendLog(string text)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AppendLog), text); return;
            }
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
        }

        /// <summary>
        /// Detection runs on a pool thread. The await resumes on the UI thread, so FillProducts can
        /// touch the grid. If detection throws, the previous product list and rows are kept.
        /// </summary>
        private async Task RefreshProducts()
        {
            if (demo || busy) return;
            SetBusy(true);
            SetStatus("Поиск установленных продуктов…", false);
            try
            {
                products = await Task.Run(() => ProductDetector.Detect());
                FillProducts();
                SetStatus(products.Count == 0 ? "Продукты не найдены. Укажите папку AutoCAD вручную." : "Найдено продуктов: " + products.Count + ". Проверьте выбранные строки.", false);
                AppendLog("Поиск завершён. Найдено продуктов: " + products.Count + ".");
            }
            catch (Exception error) { ReportFailure("Не удалось обновить поиск", error); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Folder checking runs synchronously on the UI thread after the dialog closes. A null
        /// result from FromFolder is treated as "no AutoCAD here" and shown as an error status.
        /// </summary>
        private void BrowseProduct()
        {
            if (demo || busy) return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку установки AutoCAD / Civil 3D, содержащую acad.exe.";
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    DetectedProduct product = ProductDetector.FromFolder(dialog.SelectedPath);
                    if (product == null)
                    {
                        SetStatus("В выбранной папке AutoCAD не найден. Укажите папку с acad.exe.", true);
                        return;
                    }
                    // Paths match case-insensitively after trailing slashes are removed, so
                    // "C:\Apps\CAD\" and "c:\apps\cad" are the same product, which is replaced in
                    // place rather than added twice.
                    int existing = products.FindIndex(p => string.Equals((p.InstallPath ?? "").TrimEnd('\\', '/'), (product.InstallPath ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
                    if (existing >= 0) products[existing] = product; else products.Add(product);
                    // A manually added product starts ticked exactly when it is installable.
                    product.Selected = CanInstall(product);
                    FillProducts();
                    // A replaced product keeps its old index; a new one is last in the list and
                    // therefore in the last grid row.
                    int index = existing >= 0 ? existing : products.Count - 1;
                    // Moving the current cell to the name column selects the row, which fires
                    // SelectionChanged and refreshes the details panel.
                    productsGrid.CurrentCell = productsGrid.Rows[index].Cells[1];
                    SetStatus(CanInstall(product) ? "Продукт добавлен. Проверьте выбор перед установкой." : "Продукт найден, но установка недоступна. Причина указана в таблице.", !CanInstall(product));
                    AppendLog("Проверена папка: " + product.InstallPath);
                }
                catch (Exception error) { ReportFailure("Не удалось проверить папку", error); }
            }
        }

        /// <summary>
        /// Runs the install for the ticked, installable products on a pool thread and reports the
        /// result.
        /// </summary>
        private async Task InstallSelected()
        {
            if (demo || busy) return;
            // Commits any pending checkbox edit before Selected flags are read.
            productsGrid.EndEdit();
            // CanInstall is checked again here, so a product that became ineligible after being
            // ticked is skipped.
            List<DetectedProduct> selected = products.Where(p => p.Selected && CanInstall(p)).ToList();
            if (selected.Count == 0) return;
            SetBusy(true);
            SetStatus("Идёт установка. Дождитесь завершения и не запускайте AutoCAD.", false);
            AppendLog("Установка ГеоДрафт " + Program.Version + ". Выбрано продуктов: " + selected.Count + ".");
            try
            {
                // AppendLog is handed to the installer as its progress callback; it marshals
                // itself back to the UI thread.
                List<string> installed = await Task.Run(() => SetupController.Install(selected, AppendLog));
                // A null or empty result is turned into an exception, so it takes the same failure
                // path as a thrown error and the form never reports success without a bundle
                // folder.
                if (installed == null || installed.Count == 0)
                    throw new InvalidOperationException("Установщик не вернул путь установленного комплекта.");
                installedBundles.Clear();
                installedBundles.AddRange(installed);
                foreach (string folder in installed) AppendLog("Установлено: " + folder);
                // Re-reads the installed plugin version of each installed product before the rows
                // are rebuilt, so the "installed" column shows the new state.
                foreach (DetectedProduct product in selected) ProductDetector.RefreshInstalled(product);
                FillProducts();
                progress.Value = 100;
                SetStatus("ГеоДрафт установлен. Запустите AutoCAD / Civil 3D. Руководство доступно по кнопке ниже.", false);
            }
            catch (Exception error) { ReportFailure("Установка не завершена. Подробности в журнале", error); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// The status strip gets only the short message; the log also gets the exception text.
        /// </summary>
        private void ReportFailure(string message, Exception error) { SetStatus(message, true); AppendLog(message + ": " + error.Message); }

        /// <summary>
        /// Any close attempt, including the window's close box, is cancelled while an operation
        /// runs; otherwise the form closes normally.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs args)
        {
            if (!busy) return;
            args.Cancel = true;
            SetStatus("Дождитесь завершения текущей операции, затем закройте установщик.", false);
        }

        /// <summary>
        /// Returns the full path of GuidePdfPath if it exists. Otherwise it searches the
        /// application folder and then each installed bundle, checking the root, docs,
        /// Contents\docs and Contents\Resources in that order. It returns the first PDF by
        /// case-insensitive name, so with "b.pdf" and "A.pdf" it picks "A.pdf", or null if none is
        /// found.
        /// </summary>
        private string FindGuide()
        {
            if (!string.IsNullOrWhiteSpace(GuidePdfPath) && File.Exists(GuidePdfPath))
                return Path.GetFullPath(GuidePdfPath);

            List<string> roots = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
            roots.AddRange(installedBundles);
            foreach (string root in roots)
            {
                foreach (string folder in new[] { root, Path.Combine(root, "docs"), Path.Combine(root, "Contents", "docs"), Path.Combine(root, "Contents", "Resources") })
                {
                    if (!Directory.Exists(folder)) continue;
                    string file = Directory.GetFiles(folder, "*.pdf", SearchOption.TopDirectoryOnly)
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                    if (file != null) return file;
                }
            }
            return null;
        }

        private void OpenGuide()
        {
            if (demo || busy) return;
            try
            {
                string file = FindGuide();
                if (file == null)
                {
                    SetStatus("Руководство PDF не найдено рядом с установщиком или в установленном комплекте.", true);
                    AppendLog("Не найден файл руководства PDF.");
                    return;
                }
                // Shell execution opens the PDF in whatever viewer is registered for the file
                // type.
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                AppendLog("Открыто руководство: " + file);
            }
            catch (Exception error) { ReportFailure("Не удалось открыть руководство PDF", error); }
        }

        /// <summary>
        /// In demo mode the window appears without taking focus from the active application.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return demo || base.ShowWithoutActivation; } }

        /// <summary>
        /// Demo-only screenshot to an absolute PNG path. The form is moved just beyond the top-left
        /// of the virtual screen: with a left edge of 0 and a width of 1120, x becomes -1220. It is
        /// shown off-screen, fully created and laid out, drawn to a bitmap, then hidden, and its
        /// position and taskbar settings are restored in finally.
        /// </summary>
        public void CapturePreview(string absolutePngPath)
        {
            if (!demo) throw new InvalidOperationException("Снимок интерфейса разрешён только в режиме ui-smoke.");
            if (string.IsNullOrWhiteSpace(absolutePngPath) || !Path.IsPathRooted(absolutePngPath))
                throw new ArgumentException("Нужен абсолютный путь PNG.", "absolutePngPath");

            Point oldLocation = Location;
            FormStartPosition oldPosition = StartPosition;
            bool oldTaskbar = ShowInTaskbar;
            try
            {
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                Location = new Point(SystemInformation.VirtualScreen.Left - Width - 100, SystemInformation.VirtualScreen.Top - Height - 100);
                Show();
                // Pumps pending window messages so the freshly shown controls process their
                // creation and paint messages before capture.
                Application.DoEvents();
                CreateControlTree(this);
                PerformLayout();
                Update();
                Application.DoEvents();
                using (Bitmap bitmap = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                    bitmap.Save(absolutePngPath, ImageFormat.Png);
                }
            }
            finally
            {
                Hide();
                ShowInTaskbar = oldTaskbar;
                StartPosition = oldPosition;
                Location = oldLocation;
            }
        }

        /// <summary>
        /// Forces handle creation for every control depth-first, then lays out each parent after
        /// its children, so hidden or never-shown controls still render in DrawToBitmap.
        /// </summary>
        private static void CreateControlTree(Control control)
        {
            control.CreateControl();
            foreach (Control child in control.Controls) CreateControlTree(child);
            control.PerformLayout();
        }
    }
}
