/*
 * Pings every address .1 to .254 under a three-octet network prefix, lists the SMB shares of each
 * responding host by running `net view`, and shows the results in a host tree, a hostname list and
 * a favorites list, with a share list on the right. Two scans (all hosts, and favorites only) each
 * run on a pool thread with their own CancellationTokenSource, semaphore and result dictionary.
 * Workers post UI changes through BeginInvoke, and each posted delegate first compares its
 * captured token with the current source's token so that updates from a replaced scan are dropped.
 * Settings are loaded at construction and saved after favorites, credentials, the last prefix, the
 * default tab or scan results change. The tree, lists and toolbar buttons share the current
 * selection through _selectedHost and _selectedShare.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanShareScanner
{
    /// <summary>
    /// Main window that builds every control in code from InitUI and holds all scan, selection and
    /// settings state; scan workers reach it only through BeginInvoke or SetStatus.
    /// </summary>
    public class MainForm : Form
    {
        // ===== UI 控件 =====
        private SplitContainer splitMain;
        private TabControl tabLeft;
        private TreeView tvHosts;
        private ListView lvFavHosts;
        private ListView lvHostnames;
        private ListView lvShares;
        private Panel pnlTop;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblStatus;
        private ToolStripProgressBar progressBar;
        private ComboBox cmbSubnet;
        private Button btnScan, btnStop, btnFav, btnOpenShare, btnCredential, btnRefreshNic, btnScanFav;
        private ComboBox cmbDefaultTab;
        private ImageList imgListTree, imgListLv, imgListFavLv, imgListHn;

        // ===== 数据 =====
        private AppSettings _settings;
        /// <summary>
        /// Each scan creates a new source when it starts, and its workers capture that source's
        /// token. Both fields are null until the first scan of their kind runs, which is why
        /// OnStopClick checks for null.
        /// </summary>
        private CancellationTokenSource _ctsAll, _ctsFav;
        /// <summary>
        /// True from the start of a scan until its completion callback, or until Stop clears it;
        /// UpdateStopBtn enables Stop and shows the progress bar while either flag is set.
        /// </summary>
        private bool _scanningAll, _scanningFav;
        /// <summary>
        /// The host is an IP string taken from a node or row Tag. The share is null when a whole
        /// host is selected, which makes OnOpenShareClick open the host root. The tree, the
        /// favorites list, the share list and a right-click all set these.
        /// </summary>
        private string _selectedHost, _selectedShare;
        /// <summary>
        /// Maps IP to share names and holds only hosts with at least one share. Workers write to it
        /// under a lock on the dictionary object itself, and the UI thread reads it under the same
        /// lock. Each all-host scan replaces it with a new instance.
        /// </summary>
        private Dictionary<string, List<string>> _scanResultsAll;
        /// <summary>
        /// Filled only by the favorites scan and replaced at each favorites scan start.
        /// RefreshFavList and OnFavHostSelected prefer it over the all-host results when both hold
        /// an IP.
        /// </summary>
        private Dictionary<string, List<string>> _scanResultsFav;

        /// <summary>
        /// Settings must be loaded before InitUI, because BuildTopPanel reads LastSubnet and
        /// DefaultStartTab. The saved results must fill _scanResultsAll before RefreshAllTree draws
        /// it.
        /// </summary>
        public MainForm()
        {
            _settings = SettingsManager.Load();
            _scanResultsAll = new Dictionary<string, List<string>>();
            _scanResultsFav = new Dictionary<string, List<string>>();
            // Entries with an empty IP are skipped, and a repeated IP keeps the shares of its last
            // entry. Each share list is copied into a new list, so the dictionary does not share a
            // list object with the settings.
            foreach (var entry in _settings.SavedResults)
                if (!string.IsNullOrEmpty(entry.IP))
                    _scanResultsAll[entry.IP] = new List<string>(entry.Shares);

            InitUI();
            RefreshAllTree();
            RefreshFavList();
            RefreshHostnameTab();

            // The range 0 to 2 matches the three tabs, added in the order all hosts, hostnames,
            // favorites; cmbDefaultTab lists its items in that same order.
            if (_settings.DefaultStartTab >= 0 && _settings.DefaultStartTab < 3)
                tabLeft.SelectedIndex = _settings.DefaultStartTab;

            if (_settings.Favorites.Count > 0)
            {
                // Deferred to Shown so the automatic favorites scan starts once the window is
                // visible and has a handle, which the BeginInvoke calls from its workers need.
                Shown += delegate
                {
                    SetStatus("启动自动扫描收藏IP...");
                    StartFavScan();
                };
            }
        }

        private void InitUI()
        {
            this.Text = "局域网共享扫描器";
            this.Size = new Size(1100, 700);
            this.MinimumSize = new Size(820, 500);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(242, 244, 248);

            // If icon creation fails, the exception is ignored and the form keeps its default
            // icon.
            try { this.Icon = IconFactory.CreateAppIcon(); } catch { }

            BuildImageLists();
            BuildTopPanel();
            BuildSplitContainer();
            BuildStatusBar();

            // splitMain is added first so it is laid out last and fills the space the Top-docked
            // panel and the bottom status strip leave.
            this.Controls.Add(splitMain);
            this.Controls.Add(pnlTop);
            this.Controls.Add(statusStrip);

            // The split is set in Load because ClientSize is settled only then. For example, a
            // client width of 1084 gives (1084 - 4) / 2 = 540, which replaces the 530 set in
            // BuildSplitContainer.
            this.Load += delegate
            {
                int totalW = this.ClientSize.Width - splitMain.SplitterWidth;
                splitMain.SplitterDistance = totalW / 2;
            };
        }

        // ============================================================
        // 构建 UI 组件
        // ============================================================
        private void BuildImageLists()
        {
            // The keys added here are the ImageKey strings used later: host, star_on and folder_sm
            // on tree nodes, folder on share rows, star_on on favorite rows, and hostname on
            // hostname rows.
            imgListTree = new ImageList();
            imgListTree.ImageSize = new Size(22, 22);
            imgListTree.ColorDepth = ColorDepth.Depth32Bit;
            imgListTree.Images.Add("host", IconFactory.CreateNetworkIcon(22));
            imgListTree.Images.Add("star_on", IconFactory.CreateStarIcon(22, true));
            imgListTree.Images.Add("star_off", IconFactory.CreateStarIcon(22, false));
            imgListTree.Images.Add("folder_sm", IconFactory.CreateFolderIcon(22, false));

            imgListLv = new ImageList();
            imgListLv.ImageSize = new Size(24, 24);
            imgListLv.ColorDepth = ColorDepth.Depth32Bit;
            imgListLv.Images.Add("folder", IconFactory.CreateFolderIcon(24, false));

            imgListFavLv = new ImageList();
            imgListFavLv.ImageSize = new Size(22, 22);
            imgListFavLv.ColorDepth = ColorDepth.Depth32Bit;
            imgListFavLv.Images.Add("star_on", IconFactory.CreateStarIcon(22, true));

            imgListHn = new ImageList();
            imgListHn.ImageSize = new Size(22, 22);
            imgListHn.ColorDepth = ColorDepth.Depth32Bit;
            imgListHn.Images.Add("hostname", IconFactory.CreateHostnameIcon(22));
        }

        /// <summary>
        /// Places the controls with absolute coordinates. pnlCtrl is added before pnlTitle, so the
        /// Top-docked title keeps its 46 px and the Fill panel takes the remaining 60 px of the 106
        /// px panel.
        /// </summary>
        private void BuildTopPanel()
        {
            pnlTop = new Panel();
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Height = 106;
            pnlTop.BackColor = Color.White;

            Panel pnlTitle = new Panel();
            pnlTitle.Dock = DockStyle.Top;
            pnlTitle.Height = 46;
            pnlTitle.BackColor = Color.FromArgb(0, 120, 215);

            Label lblTitle = new Label();
            lblTitle.Text = "   局域网共享扫描器";
            lblTitle.Dock = DockStyle.Fill;
            lblTitle.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            pnlTitle.Controls.Add(lblTitle);

            Panel pnlCtrl = new Panel();
            pnlCtrl.Dock = DockStyle.Fill;
            pnlCtrl.BackColor = Color.White;

            // 网段组合框（可下拉+刷新按钮）
            cmbSubnet = new ComboBox();
            cmbSubnet.Location = new Point(10, 12);
            cmbSubnet.Size = new Size(220, 28);
            cmbSubnet.Font = new Font("Microsoft YaHei UI", 10f);
            // DropDown style lets the user type any prefix. The listed items carry a bracketed
            // interface description, which GetCleanSubnet strips before a scan.
            cmbSubnet.DropDownStyle = ComboBoxStyle.DropDown;
            cmbSubnet.DropDownWidth = 380;
            // At this point cmbSubnet is already assigned, so PopulateSubnetCombo fills it and
            // selects the first item. A saved LastSubnet then overrides that selection.
            PopulateSubnetCombo();
            if (!string.IsNullOrEmpty(_settings.LastSubnet))
                cmbSubnet.Text = _settings.LastSubnet;
            else if (cmbSubnet.Items.Count > 0)
                cmbSubnet.SelectedIndex = 0;

            // 提示
            ToolTip tipSubnet = new ToolTip();
            tipSubnet.SetToolTip(cmbSubnet, "可下拉选择本机网卡对应网段，也可直接输入网段（如 192.168.1）");
            tipSubnet.AutoPopDelay = 8000;
            tipSubnet.InitialDelay = 400;

            // 刷新按钮（紧贴下拉框右侧）
            btnRefreshNic = new Button();
            btnRefreshNic.Text = "⟳";
            btnRefreshNic.Location = new Point(236, 12);
            btnRefreshNic.Size = new Size(28, 28);
            btnRefreshNic.FlatStyle = FlatStyle.Flat;
            btnRefreshNic.BackColor = Color.FromArgb(220, 225, 235);
            btnRefreshNic.ForeColor = Color.FromArgb(0, 80, 160);
            btnRefreshNic.Font = new Font("Arial", 12f, FontStyle.Bold);
            btnRefreshNic.Cursor = Cursors.Hand;
            btnRefreshNic.FlatAppearance.BorderSize = 0;
            btnRefreshNic.TabStop = false;
            tipSubnet.SetToolTip(btnRefreshNic, "刷新网卡列表");
            // Rebuilding the items can change or clear the displayed text, so the text typed or
            // chosen before the refresh is put back afterwards.
            btnRefreshNic.Click += delegate
            {
                string oldText = cmbSubnet.Text;
                PopulateSubnetCombo();
                cmbSubnet.Text = oldText;
            };

            // bx moves right by each button's width plus a 4 px gap (6 px after the credentials
            // button). For example, Stop starts at 272 + 134 = 406 and the favorite button at 406
            // + 62 = 468.
            int bx = 272; int by = 11; int bh = 30;
            btnScan = MakeBtn("扫描共享及主机名", Color.FromArgb(0, 150, 65), bx, by, 130, bh); bx += 134;
            btnStop = MakeBtn("停止", Color.FromArgb(200, 50, 50), bx, by, 58, bh); bx += 62;
            btnFav = MakeBtn("收藏/取消", Color.FromArgb(200, 140, 0), bx, by, 84, bh); bx += 88;
            btnOpenShare = MakeBtn("打开共享", Color.FromArgb(0, 110, 200), bx, by, 84, bh); bx += 88;
            btnCredential = MakeBtn("管理密码", Color.FromArgb(100, 75, 160), bx, by, 84, bh); bx += 90;
            // Stop starts disabled. UpdateStopBtn enables it only while a scan flag is set.
            btnStop.Enabled = false;

            btnScan.Click += OnScanClick;
            btnStop.Click += OnStopClick;
            btnFav.Click += OnFavClick;
            btnOpenShare.Click += OnOpenShareClick;
            btnCredential.Click += OnCredentialClick;

            // 默认显示标签页
            Label lblDefaultTab = new Label();
            lblDefaultTab.Text = "打开时显示：";
            lblDefaultTab.Location = new Point(bx, by + 5);
            lblDefaultTab.Size = new Size(86, 22);
            lblDefaultTab.Font = new Font("Microsoft YaHei UI", 9f);
            lblDefaultTab.TextAlign = ContentAlignment.MiddleLeft;
            bx += 88;

            cmbDefaultTab = new ComboBox();
            cmbDefaultTab.Location = new Point(bx, by + 2);
            cmbDefaultTab.Size = new Size(96, 26);
            cmbDefaultTab.Font = new Font("Microsoft YaHei UI", 9f);
            cmbDefaultTab.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDefaultTab.Items.Add("全部主机");
            cmbDefaultTab.Items.Add("主机名");
            cmbDefaultTab.Items.Add("收藏");
            // A saved value of 3 or more falls back to the first tab. The same bound is checked in
            // the constructor before the tab is applied.
            cmbDefaultTab.SelectedIndex = _settings.DefaultStartTab < 3 ? _settings.DefaultStartTab : 0;
            // Saved immediately. The choice takes effect only at the next start, when the
            // constructor selects that tab.
            cmbDefaultTab.SelectedIndexChanged += delegate
            {
                _settings.DefaultStartTab = cmbDefaultTab.SelectedIndex;
                SettingsManager.Save(_settings);
            };

            pnlCtrl.Controls.Add(cmbSubnet);
            pnlCtrl.Controls.Add(btnRefreshNic);
            pnlCtrl.Controls.Add(btnScan);
            pnlCtrl.Controls.Add(btnStop);
            pnlCtrl.Controls.Add(btnFav);
            pnlCtrl.Controls.Add(btnOpenShare);
            pnlCtrl.Controls.Add(btnCredential);
            pnlCtrl.Controls.Add(lblDefaultTab);
            pnlCtrl.Controls.Add(cmbDefaultTab);

            pnlTop.Controls.Add(pnlCtrl);
            pnlTop.Controls.Add(pnlTitle);
        }

        /// <summary>
        /// Left side: three tab pages (a host tree with an expand/collapse toggle, a hostname list,
        /// a favorites list with its own scan button). Right side: the share list for whatever is
        /// selected on the left.
        /// </summary>
        private void BuildSplitContainer()
        {
            splitMain = new SplitContainer();
            splitMain.Dock = DockStyle.Fill;
            splitMain.Orientation = Orientation.Vertical;
            // This first distance is temporary; the Load handler in InitUI replaces it with half
            // the client width.
            splitMain.SplitterDistance = 530;
            splitMain.BorderStyle = BorderStyle.None;
            splitMain.BackColor = Color.FromArgb(210, 215, 228);
            splitMain.SplitterWidth = 4;

            // ====== 左侧 ======
            // 左侧 TabControl 可拖拽调宽
            tabLeft = new TabControl();
            tabLeft.Dock = DockStyle.Fill;
            tabLeft.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            tabLeft.SizeMode = TabSizeMode.Fixed;
            tabLeft.ItemSize = new Size(95, 28);

            // Tab 1: 全部主机（带完全折叠按钮）
            TabPage tabAll = new TabPage("全部主机");
            tabAll.BackColor = Color.White;
            tabAll.Padding = new Padding(0);

            Panel pnlAllHeader = new Panel();
            pnlAllHeader.Dock = DockStyle.Top;
            pnlAllHeader.Height = 30;
            pnlAllHeader.BackColor = Color.FromArgb(228, 234, 246);

            Label lblAll = new Label();
            lblAll.Text = "  主机列表";
            lblAll.Dock = DockStyle.Fill;
            lblAll.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblAll.ForeColor = Color.FromArgb(0, 80, 160);
            lblAll.TextAlign = ContentAlignment.MiddleLeft;

            // 提示
            ToolTip tipCollapse = new ToolTip();

            // Captured by the click delegate, so the toggle state lives only in that closure. It
            // starts collapsed and does not follow nodes the user expands by hand or that
            // RefreshAllTree re-expands.
            bool expanded = false;
            Button btnToggle = new Button();
            btnToggle.Text = "＋";
            btnToggle.Dock = DockStyle.Right;
            btnToggle.Width = 28;
            btnToggle.FlatStyle = FlatStyle.Flat;
            btnToggle.BackColor = Color.FromArgb(0, 120, 215);
            btnToggle.ForeColor = Color.White;
            btnToggle.Font = new Font("Arial", 11f, FontStyle.Bold);
            btnToggle.Cursor = Cursors.Hand;
            btnToggle.FlatAppearance.BorderSize = 0;
            btnToggle.TabStop = false;
            tipCollapse.SetToolTip(btnToggle, "展开/折叠全部");
            btnToggle.Click += delegate
            {
                expanded = !expanded;
                if (expanded) { tvHosts.ExpandAll(); btnToggle.Text = "－"; }
                else { tvHosts.CollapseAll(); btnToggle.Text = "＋"; }
            };

            pnlAllHeader.Controls.Add(lblAll);
            pnlAllHeader.Controls.Add(btnToggle);

            tvHosts = new TreeView();
            tvHosts.Dock = DockStyle.Fill;
            tvHosts.Font = new Font("Microsoft YaHei UI", 11f);
            tvHosts.BorderStyle = BorderStyle.None;
            tvHosts.BackColor = Color.White;
            tvHosts.ImageList = imgListTree;
            tvHosts.ShowLines = true;
            tvHosts.ShowPlusMinus = true;
            tvHosts.HideSelection = false;
            tvHosts.FullRowSelect = true;
            tvHosts.ItemHeight = 26;
            // A selection fills the share list, a right-button press builds the host context menu,
            // and a double-click on a share node opens it in Explorer.
            tvHosts.AfterSelect += OnHostSelected;
            tvHosts.MouseDown += OnTreeMouseDown;
            tvHosts.NodeMouseDoubleClick += OnTreeNodeDoubleClick;

            tabAll.Controls.Add(tvHosts);
            tabAll.Controls.Add(pnlAllHeader);

            // Tab 2: 收藏
            TabPage tabFav = new TabPage("⭐ 收藏");
            tabFav.BackColor = Color.White;

            Panel pnlFavHeader = new Panel();
            pnlFavHeader.Dock = DockStyle.Top;
            pnlFavHeader.Height = 30;
            pnlFavHeader.BackColor = Color.FromArgb(255, 245, 220);

            Label lblFav = new Label();
            lblFav.Text = "  收藏的主机";
            lblFav.Dock = DockStyle.Fill;
            lblFav.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblFav.ForeColor = Color.FromArgb(160, 100, 0);
            lblFav.TextAlign = ContentAlignment.MiddleLeft;

            // 右侧按钮：扫描收藏列表IP
            btnScanFav = new Button();
            btnScanFav.Text = "▶ 扫此列表";
            btnScanFav.Dock = DockStyle.Right;
            btnScanFav.Width = 80;
            btnScanFav.FlatStyle = FlatStyle.Flat;
            btnScanFav.BackColor = Color.FromArgb(0, 150, 65);
            btnScanFav.ForeColor = Color.White;
            btnScanFav.Font = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold);
            btnScanFav.Cursor = Cursors.Hand;
            btnScanFav.FlatAppearance.BorderSize = 0;
            btnScanFav.TabStop = false;
            btnScanFav.Click += OnScanFavClick;
            ToolTip tipScanFav = new ToolTip();
            tipScanFav.SetToolTip(btnScanFav, "仅扫描收藏的IP，不影响全部主机列表");

            pnlFavHeader.Controls.Add(lblFav);
            pnlFavHeader.Controls.Add(btnScanFav);

            lvFavHosts = new ListView();
            lvFavHosts.Dock = DockStyle.Fill;
            lvFavHosts.View = View.Details;
            lvFavHosts.FullRowSelect = true;
            lvFavHosts.GridLines = false;
            lvFavHosts.Font = new Font("Microsoft YaHei UI", 11f);
            lvFavHosts.BorderStyle = BorderStyle.None;
            lvFavHosts.BackColor = Color.White;
            lvFavHosts.SmallImageList = imgListFavLv;
            lvFavHosts.HideSelection = false;
            lvFavHosts.Columns.Add("IP", 150);
            lvFavHosts.Columns.Add("共享数", 70);
            lvFavHosts.DoubleClick += OnFavHostDoubleClick;
            lvFavHosts.SelectedIndexChanged += OnFavHostSelected;

            tabFav.Controls.Add(lvFavHosts);
            tabFav.Controls.Add(pnlFavHeader);

            // Tab 3: 主机名
            TabPage tabHn = new TabPage("🖥 主机名");
            tabHn.BackColor = Color.White;

            Panel pnlHnHeader = new Panel();
            pnlHnHeader.Dock = DockStyle.Top;
            pnlHnHeader.Height = 30;
            pnlHnHeader.BackColor = Color.FromArgb(220, 240, 255);

            Label lblHn = new Label();
            lblHn.Text = "  主机名扫描结果";
            lblHn.Dock = DockStyle.Fill;
            lblHn.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblHn.ForeColor = Color.FromArgb(0, 80, 160);
            lblHn.TextAlign = ContentAlignment.MiddleLeft;

            pnlHnHeader.Controls.Add(lblHn);

            lvHostnames = new ListView();
            lvHostnames.Dock = DockStyle.Fill;
            lvHostnames.View = View.Details;
            lvHostnames.FullRowSelect = true;
            lvHostnames.GridLines = false;
            lvHostnames.Font = new Font("Microsoft YaHei UI", 11f);
            lvHostnames.BorderStyle = BorderStyle.None;
            lvHostnames.BackColor = Color.White;
            lvHostnames.SmallImageList = imgListHn;
            lvHostnames.HideSelection = false;
            lvHostnames.Columns.Add("IP 地址", 160);
            lvHostnames.Columns.Add("主机名", 260);
            lvHostnames.Columns.Add("延迟(ms)", 80);

            tabHn.Controls.Add(lvHostnames);
            tabHn.Controls.Add(pnlHnHeader);

            // The add order fixes the indices 0, 1 and 2 that DefaultStartTab and cmbDefaultTab
            // use: all hosts, hostnames, favorites.
            tabLeft.TabPages.Add(tabAll);
            tabLeft.TabPages.Add(tabHn);
            tabLeft.TabPages.Add(tabFav);

            splitMain.Panel1.Controls.Add(tabLeft);

            // ====== 右侧 ======
            Panel pnlRight = new Panel();
            pnlRight.Dock = DockStyle.Fill;
            pnlRight.BackColor = Color.White;

            Panel pnlRightHeader = new Panel();
            pnlRightHeader.Dock = DockStyle.Top;
            pnlRightHeader.Height = 30;
            pnlRightHeader.BackColor = Color.FromArgb(228, 234, 246);

            Label lblRight = new Label();
            lblRight.Text = "   共享文件夹列表";
            lblRight.Dock = DockStyle.Fill;
            lblRight.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblRight.ForeColor = Color.FromArgb(0, 80, 160);
            lblRight.TextAlign = ContentAlignment.MiddleLeft;

            pnlRightHeader.Controls.Add(lblRight);

            lvShares = new ListView();
            lvShares.Dock = DockStyle.Fill;
            lvShares.View = View.Details;
            lvShares.FullRowSelect = true;
            lvShares.GridLines = false;
            lvShares.Font = new Font("Microsoft YaHei UI", 11f);
            lvShares.BorderStyle = BorderStyle.None;
            lvShares.BackColor = Color.White;
            lvShares.SmallImageList = imgListLv;
            lvShares.HideSelection = false;
            lvShares.Columns.Add("共享名", 180);
            lvShares.Columns.Add("UNC 路径", 320);
            // A double-click reuses the toolbar handler, which prefers the selected row's
            // host|share Tag over the remembered selection.
            lvShares.DoubleClick += OnOpenShareClick;
            lvShares.SelectedIndexChanged += OnShareSelected;

            pnlRight.Controls.Add(lvShares);
            pnlRight.Controls.Add(pnlRightHeader);

            splitMain.Panel2.Controls.Add(pnlRight);
        }

        private void BuildStatusBar()
        {
            statusStrip = new StatusStrip();
            statusStrip.BackColor = Color.FromArgb(0, 100, 185);

            lblStatus = new ToolStripStatusLabel();
            lblStatus.Text = "  就绪 — 选择网段后点击「扫描共享」";
            lblStatus.ForeColor = Color.White;
            lblStatus.Font = new Font("Microsoft YaHei UI", 9f);

            // Hidden until a scan runs. Both scans reset Minimum, Maximum and Value on this one
            // bar, so it shows whichever scan started last.
            progressBar = new ToolStripProgressBar();
            progressBar.Width = 200;
            progressBar.Visible = false;
            progressBar.Style = ProgressBarStyle.Continuous;

            statusStrip.Items.Add(lblStatus);
            statusStrip.Items.Add(new ToolStripSeparator());
            statusStrip.Items.Add(progressBar);
        }

        // ============================================================
        // 公共工具
        // ============================================================
        /// <summary>获取干净的纯净网段字符串（如 "192.168.1"）——用于计算扫描目标</summary>
        private string GetCleanSubnet()
        {
            // Drops a trailing dot and everything from the first '[' onward. For example, 'A.B.C
            // [eth0 / A.B.C.D]' becomes 'A.B.C', and a typed 'A.B.C.' also becomes 'A.B.C'. Any
            // other text passes through unchanged.
            string s = cmbSubnet.Text.Trim().TrimEnd('.');
            if (s.Contains("["))
                s = s.Substring(0, s.IndexOf("[")).Trim().TrimEnd('.');
            return s;
        }

        /// <summary>
        /// Can be called from worker threads. It then uses Invoke, which blocks the worker until
        /// the UI thread has set the label. Every message gets a two-space prefix.
        /// </summary>
        private void SetStatus(string msg)
        {
            if (statusStrip.InvokeRequired)
                statusStrip.Invoke((Action)(() => lblStatus.Text = "  " + msg));
            else
                lblStatus.Text = "  " + msg;
        }

        private void UpdateStopBtn()
        {
            // Must run on the UI thread. Both scans and Stop call it after changing their flags.
            btnStop.Enabled = _scanningAll || _scanningFav;
            progressBar.Visible = btnStop.Enabled;
        }

        // ============================================================
        // 扫描逻辑
        // ============================================================
        private void OnScanClick(object sender, EventArgs e)
        {
            // The cleaned prefix, without the bracketed interface text, is what gets saved as
            // LastSubnet and shown next time.
            string subnet = GetCleanSubnet();
            if (string.IsNullOrEmpty(subnet))
            { MessageBox.Show("请输入要扫描的网段，如 192.168.1", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            _settings.LastSubnet = subnet;
            SettingsManager.Save(_settings);
            StartAllScan(subnet);
        }

        /// <summary>
        /// Clears the tree, share list and hostname list, then probes .1 to .254 from a pool thread
        /// with at most 40 probes at once. Each host that replies gets a reverse DNS lookup and a
        /// share listing. The completion callback saves results and hostnames and redraws the tree.
        /// </summary>
        private void StartAllScan(string subnet)
        {
            // Cancelling the running source stops it from starting more probes. Its later
            // callbacks fail the token check because _ctsAll is replaced a few lines below.
            if (_scanningAll) _ctsAll.Cancel();

            _scanResultsAll = new Dictionary<string, List<string>>();
            lvShares.Items.Clear();
            tvHosts.Nodes.Clear();
            lvHostnames.Items.Clear();
            progressBar.Minimum = 0;
            // 254 matches the number of targets built below, so each finished probe moves the bar
            // by one.
            progressBar.Maximum = 254;
            progressBar.Value = 0;
            _scanningAll = true;
            UpdateStopBtn();
            btnScan.Enabled = false;

            _ctsAll = new CancellationTokenSource();
            var token = _ctsAll.Token;
            var targets = new List<string>();
            // .0 and .255 are skipped; for example, prefix A.B.C gives A.B.C.1 through A.B.C.254.
            for (int i = 1; i <= 254; i++)
                targets.Add(subnet + "." + i);

            SetStatus("正在扫描 " + subnet + ".1 ~ .254 ...");
            // Each scan fills its own dictionary; UI updates from a scan that a newer one replaced
            // are dropped.
            var results = _scanResultsAll;

            // sem.Wait blocks while 40 probes are running, so the dispatch loop runs on a pool
            // thread rather than on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                int done = 0;
                int found = 0;
                var lk = new object();
                // Each iteration takes a slot before starting a task, and the task's finally
                // returns it. The semaphore is disposed only after WaitAll has returned.
                using (var sem = new SemaphoreSlim(40))
                {
                    var tasks = new List<Task>();
                    foreach (var ip in targets)
                    {
                        if (token.IsCancellationRequested) break;
                        string ipCopy = ip;
                        sem.Wait();
                        // Cancellation may arrive while the loop is blocked in Wait. The slot just
                        // taken is then released before leaving the loop.
                        if (token.IsCancellationRequested) { sem.Release(); break; }
                        // The token is passed to StartNew so a task that has not started yet can
                        // be cancelled. WaitAll then throws, and that exception is swallowed
                        // below.
                        var task = Task.Factory.StartNew(delegate
                        {
                            try
                            {
                                if (token.IsCancellationRequested) return;
                                using (var ping = new Ping())
                                {
                                    // A 600 ms timeout per address. Only a Success status goes on
                                    // to the DNS lookup and the share listing.
                                    var reply = ping.Send(ipCopy, 600);
                                    if (reply != null && reply.Status == IPStatus.Success)
                                    {
                                        long ms = reply.RoundtripTime;
                                        // 解析主机名（每个主机只做一次反向DNS）
                                        string hostName = "";
                                        // If the lookup fails, hostName stays empty and the host
                                        // gets no hostname row. A host can appear in the hostname
                                        // list without having any shares.
                                        try { hostName = System.Net.Dns.GetHostEntry(ipCopy).HostName; } catch { }
                                        if (!string.IsNullOrEmpty(hostName))
                                        {
                                            // The row is added on the UI thread. An existing row
                                            // with the same IP has its name and latency updated
                                            // instead of getting a duplicate row.
                                            this.BeginInvoke((Action)delegate
                                            {
                                                if (token != _ctsAll.Token) return;
                                                bool exists = false;
                                                foreach (ListViewItem item in lvHostnames.Items)
                                                {
                                                    if (item.Text == ipCopy)
                                                    { item.SubItems[1].Text = hostName; item.SubItems[2].Text = ms.ToString(); exists = true; break; }
                                                }
                                                if (!exists)
                                                {
                                                    var itm = new ListViewItem(ipCopy);
                                                    itm.SubItems.Add(hostName);
                                                    itm.SubItems.Add(ms.ToString());
                                                    itm.ImageKey = "hostname";
                                                    lvHostnames.Items.Add(itm);
                                                }
                                            });
                                        }
                                        // 获取共享（实现部分加载：有结果立即添加）
                                        var shares = GetSharesSync(ipCopy);
                                        // Hosts that reply but list no shares are not recorded, so
                                        // the tree shows only hosts with at least one share.
                                        if (shares.Count > 0)
                                        {
                                            // Locks the dictionary object itself, which is the
                                            // same lock RefreshAllTree takes while this scan's
                                            // dictionary is still _scanResultsAll.
                                            lock (results) { results[ipCopy] = shares; }
                                            lock (lk) { found++; }
                                            // Each host found triggers a full tree rebuild.
                                            // RefreshAllTree re-expands hosts that were expanded,
                                            // so the partial results do not collapse the view.
                                            this.BeginInvoke((Action)(() => RefreshAllTree()));
                                        }
                                    }
                                }
                            }
                            catch { }
                            finally
                            {
                                // Released in finally so the slot comes back after an early return
                                // for cancellation, after a failed ping, or after an exception.
                                sem.Release();
                                int doneNow, foundNow;
                                // done and found are read together under lk, so the posted status
                                // shows a matching pair while other tasks keep incrementing them.
                                lock (lk) { done++; doneNow = done; foundNow = found; }
                                this.BeginInvoke((Action)delegate
                                {
                                    if (token != _ctsAll.Token) return;
                                    // Math.Min keeps the value within Maximum, for example 254
                                    // even if the bar's Maximum was changed by a favorites scan
                                    // started meanwhile.
                                    if (progressBar.Value < 254) progressBar.Value = Math.Min(doneNow, progressBar.Maximum);
                                    SetStatus(string.Format("扫描 {0}/254 ... 发现 {1} 台有共享", doneNow, foundNow));
                                });
                            }
                        }, token);
                        tasks.Add(task);
                    }
                    // Exceptions from cancelled tasks are ignored; the completion callback below
                    // still runs.
                    try { Task.WaitAll(tasks.ToArray()); } catch { }
                }

                // Runs on the UI thread after every task has ended. When the token check passes,
                // the _scanResultsAll field is still this scan's dictionary. After Stop the token
                // still matches, so the partial results of a stopped scan are saved too.
                this.BeginInvoke((Action)delegate
                {
                    if (token != _ctsAll.Token) return;
                    _scanningAll = false;
                    btnScan.Enabled = true;
                    UpdateStopBtn();
                    SetStatus(string.Format("扫描完成 — 共发现 {0} 台有共享，{1} 台解析到主机名",
                        _scanResultsAll.Count, lvHostnames.Items.Count));
                    // SavedResults is replaced as a whole, so hosts from earlier scans that were
                    // not found this time are dropped from storage.
                    _settings.SavedResults.Clear();
                    foreach (var kv in _scanResultsAll)
                        _settings.SavedResults.Add(new ScanResultEntry { IP = kv.Key, Shares = new List<string>(kv.Value) });

                    // 主机名列表按 IP 数字顺序排序
                    var hnItems = new List<ListViewItem>();
                    foreach (ListViewItem item in lvHostnames.Items) hnItems.Add(item);
                    // Compares four dot-separated parts as numbers, and the first part that
                    // differs decides. For example, .9 sorts before .10, although the text '10'
                    // sorts before '9'. Texts that do not have four parts, or that tie
                    // numerically, fall back to string.Compare.
                    hnItems.Sort(delegate(ListViewItem a, ListViewItem b)
                    {
                        string[] pa = a.Text.Split('.');
                        string[] pb = b.Text.Split('.');
                        if (pa.Length == 4 && pb.Length == 4)
                        {
                            for (int k = 0; k < 4; k++)
                            {
                                int xa, xb;
                                if (int.TryParse(pa[k], out xa) && int.TryParse(pb[k], out xb) && xa != xb)
                                    return xa.CompareTo(xb);
                            }
                        }
                        return string.Compare(a.Text, b.Text);
                    });
                    // The sorted rows are added back in place of the unsorted ones. The same
                    // ListViewItem objects are reused.
                    lvHostnames.Items.Clear();
                    foreach (var itm in hnItems) lvHostnames.Items.Add(itm);

                    // Rebuilt from the sorted rows. Every row here was created during this scan
                    // with ms.ToString(), which is the text long.Parse reads back.
                    _settings.SavedHostnames.Clear();
                    foreach (ListViewItem item in lvHostnames.Items)
                        _settings.SavedHostnames.Add(new HostnameEntry { IP = item.Text, Hostname = item.SubItems[1].Text, Ms = long.Parse(item.SubItems[2].Text) });

                    SettingsManager.Save(_settings);
                    // A final redraw so the tree matches the saved results and the current
                    // favorite marks.
                    RefreshAllTree();
                });
            });
        }



        private void OnScanFavClick(object sender, EventArgs e)
        {
            StartFavScan();
        }

        /// <summary>
        /// Works like StartAllScan but over a copy of Favorites with at most 20 probes at once, no
        /// DNS lookup, results in _scanResultsFav, and only the favorites list redrawn. The tree
        /// and the hostname list are left untouched. Also called automatically on Shown when
        /// favorites exist.
        /// </summary>
        private void StartFavScan()
        {
            // The constructor calls this only when favorites exist, so this message appears only
            // when the button is clicked with an empty list.
            if (_settings.Favorites.Count == 0)
            { MessageBox.Show("收藏列表为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            if (_scanningFav) _ctsFav.Cancel();
            _scanResultsFav = new Dictionary<string, List<string>>();
            progressBar.Minimum = 0;
            // Sets the shared progress bar to the number of favorites. A running all-host scan
            // keeps writing to the same bar.
            progressBar.Maximum = _settings.Favorites.Count;
            progressBar.Value = 0;
            _scanningFav = true;
            UpdateStopBtn();
            btnScanFav.Enabled = false;

            _ctsFav = new CancellationTokenSource();
            var token = _ctsFav.Token;
            // A copy, so adding or removing favorites during the scan does not change the list
            // being enumerated.
            var targets = new List<string>(_settings.Favorites);
            SetStatus("正在扫描收藏的 " + targets.Count + " 台主机...");
            var results = _scanResultsFav;

            ThreadPool.QueueUserWorkItem(delegate
            {
                int done = 0;
                int found = 0;
                var lk = new object();
                using (var sem = new SemaphoreSlim(20))
                {
                    var tasks = new List<Task>();
                    foreach (var ip in targets)
                    {
                        if (token.IsCancellationRequested) break;
                        string ipCopy = ip;
                        sem.Wait();
                        if (token.IsCancellationRequested) { sem.Release(); break; }
                        var task = Task.Factory.StartNew(delegate
                        {
                            try
                            {
                                if (token.IsCancellationRequested) return;
                                // PingSync returns false on timeout or error, and the finally
                                // below still counts the address as done.
                                if (!PingSync(ipCopy, 600)) return;
                                var shares = GetSharesSync(ipCopy);
                                if (shares.Count > 0)
                                {
                                    lock (results) { results[ipCopy] = shares; }
                                    lock (lk) { found++; }
                                    this.BeginInvoke((Action)(() => RefreshFavList()));
                                }
                            }
                            catch { }
                            finally
                            {
                                sem.Release();
                                int doneNow, foundNow;
                                lock (lk) { done++; doneNow = done; foundNow = found; }
                                // total is the favorites count taken at start, so the status
                                // reads, for example, '3/5' even if favorites change during the
                                // scan.
                                int total = targets.Count;
                                this.BeginInvoke((Action)delegate
                                {
                                    if (token != _ctsFav.Token) return;
                                    if (progressBar.Value < total) progressBar.Value = doneNow;
                                    SetStatus(string.Format("收藏扫描 {0}/{1} ... 发现 {2} 台有共享", doneNow, total, foundNow));
                                });
                            }
                        }, token);
                        tasks.Add(task);
                    }
                    try { Task.WaitAll(tasks.ToArray()); } catch { }
                }
                this.BeginInvoke((Action)delegate
                {
                    if (token != _ctsFav.Token) return;
                    _scanningFav = false;
                    btnScanFav.Enabled = true;
                    UpdateStopBtn();
                    SetStatus(string.Format("收藏扫描完成 — 发现 {0} 台有共享", _scanResultsFav.Count));
                    RefreshFavList();
                });
            });
        }

        private void OnStopClick(object sender, EventArgs e)
        {
            // Cancel only stops new work. Tasks already in progress finish, and each scan's
            // completion block later resets its own flag and button again, unless a newer scan has
            // replaced it.
            if (_ctsAll != null && _scanningAll) _ctsAll.Cancel();
            if (_ctsFav != null && _scanningFav) _ctsFav.Cancel();
            // The flags are cleared at once, so Stop is disabled and the progress bar is hidden
            // before the running probes finish.
            _scanningAll = false;
            _scanningFav = false;
            btnScan.Enabled = true;
            btnScanFav.Enabled = true;
            UpdateStopBtn();
            SetStatus("已停止扫描");
        }

        /// <summary>
        /// True only for a Success reply within timeout milliseconds. An exception from Ping counts
        /// as unreachable.
        /// </summary>
        private bool PingSync(string ip, int timeout)
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = ping.Send(ip, timeout);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs on worker threads. Returns an empty list for text that is not an IP address or on
        /// any failure. If a credential is stored for this exact IP string, it first connects to
        /// \\ip with the decrypted password, then runs a hidden `net view \\ip /all` and parses
        /// what it prints.
        /// </summary>
        private List<string> GetSharesSync(string ip)
        {
            var result = new List<string>();
            System.Net.IPAddress parsedIp;
            if (!System.Net.IPAddress.TryParse(ip, out parsedIp)) return result;
            try
            {
                CredentialEntry cred = null;
                // Looks up the credential by exact string match on Host, so an entry saved for a
                // host name does not apply to its IP.
                lock (_settings) { foreach (var c in _settings.Credentials) if (c.Host == ip) { cred = c; break; } }
                if (cred != null)
                    Win32Net.ConnectShare(@"\\" + ip, cred.Username, CryptoHelper.Decrypt(cred.EncryptedPassword));

                // /all also lists hidden shares ending in '$', which ParseNetView drops. Output is
                // decoded as code page 936 so that non-ASCII share names and the localized
                // completion line read correctly.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "net", Arguments = @"view \\" + ip + " /all",
                    UseShellExecute = false, RedirectStandardOutput = true,
                    RedirectStandardError = true, CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.GetEncoding(936)
                };
                using (var proc = System.Diagnostics.Process.Start(psi))
                {
                    // The output is read to its end before the wait, so the child never stalls on
                    // a full output pipe. The 5000 ms wait then only covers process exit.
                    var output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(5000);
                    result = ParseNetView(output);
                }
            }
            catch { /* 忽略扫描异常 */ }
            return result;
        }

        /// <summary>
        /// Only lines after the dashed separator line are considered, up to the completion message
        /// in Chinese or English. Each kept line contributes the text before its type (Disk, Print or
        /// IPC), so a name may hold spaces; a line without one gives its first token.
        /// </summary>
        private List<string> ParseNetView(string output)
        {
            var result = new List<string>();
            // Splits on both CRLF and LF and drops empty entries, so blank lines never reach the
            // loop.
            var lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            bool inList = false;
            foreach (var line in lines)
            {
                string t = line.Trim();
                // A line starting with dashes or a box-drawing rule marks the start of the share
                // table; the header lines before it are skipped.
                if (t.StartsWith("---") || t.StartsWith("─")) { inList = true; continue; }
                if (!inList) continue;
                if (t.StartsWith("命令成功") || t.StartsWith("The command")) break;
                if (string.IsNullOrWhiteSpace(t)) continue;
                var parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0 && !parts[0].StartsWith("---"))
                {
                    // Takes the shortest text before whitespace and a type word. For example, 'My
                    // Docs   Disk' gives 'My Docs'. A line without a type word keeps only its
                    // first token, for example 'Public'.
                    var typed = System.Text.RegularExpressions.Regex.Match(t, @"^(.+?)\s+(Disk|Print|IPC)(\s|$)");
                    string name = typed.Success ? typed.Groups[1].Value : parts[0];
                    // 过滤美元符号默认共享
                    if (name.EndsWith("$")) continue;
                    // 过滤打印机
                    string lowerName = name.ToLower();
                    // Matching is on the lowercased name, so a disk share whose name contains
                    // 'print' is dropped as well.
                    if (lowerName.Contains("print") || lowerName.Contains("prnp") || lowerName.StartsWith("hp_")) continue;
                    result.Add(name);
                }
            }
            return result;
        }

        // ============================================================
        // TreeView
        // ============================================================
        private void RefreshAllTree()
        {
            // Rebuilds every host node from _scanResultsAll. Expansion is remembered by the host
            // node's Tag, the IP, and reapplied to the new nodes. Favorites get the star icon and
            // a bold font.
            var wasExpanded = new HashSet<string>();
            foreach (TreeNode n in tvHosts.Nodes)
                if (n.IsExpanded && n.Tag != null) wasExpanded.Add(n.Tag.ToString());

            tvHosts.BeginUpdate();
            tvHosts.Nodes.Clear();
            List<string> ips;
            // The keys are copied under the lock because workers may add entries meanwhile. Each
            // host's share list is then read under a separate short lock.
            lock (_scanResultsAll) ips = new List<string>(_scanResultsAll.Keys);
            // An ordinal text sort, so A.B.C.10 comes before A.B.C.9; only the hostname list is
            // sorted numerically.
            ips.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string ip in ips)
            {
                bool isFav = _settings.Favorites.Contains(ip);
                var hostNode = new TreeNode();
                hostNode.Tag = ip;
                hostNode.ImageKey = isFav ? "star_on" : "host";
                hostNode.SelectedImageKey = isFav ? "star_on" : "host";
                hostNode.NodeFont = new Font("Microsoft YaHei UI", 11f, isFav ? FontStyle.Bold : FontStyle.Regular);
                List<string> shares;
                lock (_scanResultsAll) shares = _scanResultsAll[ip];
                hostNode.Text = ip + " (" + shares.Count + ")";
                foreach (string share in shares)
                {
                    var shareNode = new TreeNode();
                    shareNode.Text = share;
                    // The 'ip|share' Tag is how the selection, double-click and right-click
                    // handlers tell share nodes from host nodes, whose Tag holds only the IP.
                    shareNode.Tag = ip + "|" + share;
                    shareNode.ImageKey = "folder_sm";
                    shareNode.SelectedImageKey = "folder_sm";
                    hostNode.Nodes.Add(shareNode);
                }
                tvHosts.Nodes.Add(hostNode);
                if (wasExpanded.Contains(ip)) hostNode.Expand();
            }
            tvHosts.EndUpdate();
        }

        /// <summary>
        /// One row per favorite, including ones never scanned, which show '-'. The count comes from
        /// the favorites scan if that scan found the IP, otherwise from the all-host results. Both
        /// dictionaries are locked, favorites first.
        /// </summary>
        private void RefreshFavList()
        {
            lvFavHosts.Items.Clear();
            foreach (string ip in _settings.Favorites)
            {
                var item = new ListViewItem(ip);
                item.ImageKey = "star_on";
                lock (_scanResultsFav) lock (_scanResultsAll)
                if (_scanResultsFav.ContainsKey(ip))
                    item.SubItems.Add(_scanResultsFav[ip].Count.ToString());
                else if (_scanResultsAll.ContainsKey(ip))
                    item.SubItems.Add(_scanResultsAll[ip].Count.ToString());
                else
                    item.SubItems.Add("-");
                // The Tag holds the bare IP that the selection and double-click handlers read.
                item.Tag = ip;
                lvFavHosts.Items.Add(item);
            }
        }

        /// <summary>
        /// Fills the hostname list from saved settings at startup only; scans replace these rows
        /// with live results.
        /// </summary>
        private void RefreshHostnameTab()
        {
            lvHostnames.Items.Clear();
            foreach (var hn in _settings.SavedHostnames)
            {
                if (string.IsNullOrEmpty(hn.Hostname)) { /* 历史空数据跳过 */ continue; }
                var item = new ListViewItem(hn.IP);
                item.SubItems.Add(hn.Hostname);
                item.SubItems.Add(hn.Ms.ToString());
                item.ImageKey = "hostname";
                lvHostnames.Items.Add(item);
            }
        }

        /// <summary>
        /// Chooses the favorites results if they hold the IP, otherwise the all-host results, then
        /// locks that dictionary to show its shares. The share list is cleared if neither
        /// dictionary has the host.
        /// </summary>
        private void OnFavHostSelected(object sender, EventArgs e)
        {
            if (lvFavHosts.SelectedItems.Count == 0) return;
            string ip = lvFavHosts.SelectedItems[0].Tag != null
                ? lvFavHosts.SelectedItems[0].Tag.ToString() : "";
            if (string.IsNullOrEmpty(ip)) return;
            _selectedHost = ip;
            _selectedShare = null;
            Dictionary<string, List<string>> results;
            lock (_scanResultsFav) results = _scanResultsFav.ContainsKey(ip) ? _scanResultsFav : _scanResultsAll;
            lock (results)
            if (results.ContainsKey(ip)) ShowShares(ip, results[ip]);
            else lvShares.Items.Clear();
        }

        /// <summary>
        /// Opens the host root, \\ip, which lists all of that host's shares in Explorer.
        /// </summary>
        private void OnFavHostDoubleClick(object sender, EventArgs e)
        {
            if (lvFavHosts.SelectedItems.Count == 0) return;
            string ip = lvFavHosts.SelectedItems[0].Tag != null
                ? lvFavHosts.SelectedItems[0].Tag.ToString() : "";
            if (!string.IsNullOrEmpty(ip)) OpenUncPath(@"\\" + ip, ip);
        }

        /// <summary>
        /// Only share nodes open anything. Host nodes, whose Tag has no '|', are left to the
        /// TreeView's own double-click handling.
        /// </summary>
        private void OnTreeNodeDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node == null) return;
            string data = e.Node.Tag != null ? e.Node.Tag.ToString() : "";
            if (data.Contains("|"))
            {
                var parts = data.Split('|');
                OpenUncPath(@"\\" + parts[0] + @"\" + parts[1], parts[0]);
            }
        }

        /// <summary>
        /// A share node shows just that one share and remembers it. A host node shows all of its
        /// stored shares and clears the remembered share.
        /// </summary>
        private void OnHostSelected(object sender, TreeViewEventArgs e)
        {
            if (e.Node == null) return;
            string data = e.Node.Tag != null ? e.Node.Tag.ToString() : "";
            if (data.Contains("|"))
            {
                var parts = data.Split('|');
                _selectedHost = parts[0];
                _selectedShare = parts[1];
                ShowShares(_selectedHost, new List<string> { _selectedShare });
            }
            else
            {
                _selectedHost = data;
                _selectedShare = null;
                lock (_scanResultsAll)
                if (_scanResultsAll.ContainsKey(data)) ShowShares(data, _scanResultsAll[data]);
                else lvShares.Items.Clear();
            }
        }

        private void OnTreeMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            // The menu is only for host nodes. Share nodes, which contain "|", get none.
            // Nor does empty space; the last host's menu is released first.
            if (tvHosts.ContextMenuStrip != null) tvHosts.ContextMenuStrip.Dispose();
            tvHosts.ContextMenuStrip = null;
            // Selecting the clicked node makes this host the target of the toolbar buttons as well
            // as of the menu.
            var node = tvHosts.GetNodeAt(e.Location);
            if (node == null) return;
            tvHosts.SelectedNode = node;
            string data = node.Tag != null ? node.Tag.ToString() : "";
            if (data.Contains("|") == false)
            {
                _selectedHost = data;
                ShowHostContextMenu(e.Location, data);
            }
        }

        /// <summary>
        /// The menu is attached during MouseDown so the TreeView shows it on the right-button
        /// release. Each item's delegate captures ip, so it acts on this host even if the selection
        /// changes later.
        /// </summary>
        private void ShowHostContextMenu(Point loc, string ip)
        {
            var menu = new ContextMenuStrip();
            bool isFav = _settings.Favorites.Contains(ip);
            menu.Items.Add(isFav ? "取消收藏" : "添加到收藏", null,
                delegate { ToggleFavorite(ip); });
            menu.Items.Add("设置访问密码", null,
                delegate { SetCredentialFor(ip); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("浏览共享文件夹", null,
                delegate { OpenUncPath(@"\\" + ip, ip); });
            tvHosts.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Each row shows the UNC path and carries a host|share Tag. For example, host A.B.C.D and
        /// share Data give the path \\A.B.C.D\Data.
        /// </summary>
        private void ShowShares(string host, List<string> shares)
        {
            lvShares.Items.Clear();
            foreach (string share in shares)
            {
                var item = new ListViewItem(share);
                item.SubItems.Add(@"\\" + host + @"\" + share);
                item.ImageKey = "folder";
                item.Tag = host + "|" + share;
                lvShares.Items.Add(item);
            }
        }

        private void OnShareSelected(object sender, EventArgs e)
        {
            if (lvShares.SelectedItems.Count > 0)
            {
                string data = lvShares.SelectedItems[0].Tag != null
                    ? lvShares.SelectedItems[0].Tag.ToString() : "";
                if (data.Contains("|"))
                {
                    var parts = data.Split('|');
                    // Only a Tag with exactly one '|' updates the selection.
                    if (parts.Length == 2) { _selectedHost = parts[0]; _selectedShare = parts[1]; }
                }
            }
        }

        // ============================================================
        // 收藏
        // ============================================================
        private void OnFavClick(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedHost))
            { MessageBox.Show("请先在左侧列表中选择一台主机", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            ToggleFavorite(_selectedHost);
        }

        /// <summary>
        /// Adds the IP if it is absent, otherwise removes it. Then it saves and redraws both the
        /// tree, for the star and bold font, and the favorites list.
        /// </summary>
        private void ToggleFavorite(string ip)
        {
            if (_settings.Favorites.Contains(ip))
            { _settings.Favorites.Remove(ip); SetStatus(ip + " 已取消收藏"); }
            else
            { _settings.Favorites.Add(ip); SetStatus(ip + " 已添加到收藏"); }
            SettingsManager.Save(_settings);
            RefreshAllTree();
            RefreshFavList();
        }

        // ============================================================
        // 打开共享（浏览共享文件夹）
        // ============================================================
        private void OnOpenShareClick(object sender, EventArgs e)
        {
            // A selected share row takes priority over the remembered selection. With no share,
            // the host root \\host is opened.
            string host = _selectedHost;
            string share = _selectedShare;
            if (lvShares.SelectedItems.Count > 0)
            {
                string data = lvShares.SelectedItems[0].Tag != null
                    ? lvShares.SelectedItems[0].Tag.ToString() : "";
                if (data.Contains("|"))
                {
                    var parts = data.Split('|');
                    if (parts.Length == 2) { host = parts[0]; share = parts[1]; }
                }
            }
            if (string.IsNullOrEmpty(host))
            { MessageBox.Show("请先选择一台主机或共享文件夹", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string uncPath = string.IsNullOrEmpty(share) ? @"\\" + host : @"\\" + host + @"\" + share;
            OpenUncPath(uncPath, host);
        }

        /// <summary>
        /// The path is quoted for Explorer. The credential prompt appears only when starting
        /// Explorer throws; a path that Explorer itself cannot reach does not reach this catch.
        /// </summary>
        private void OpenUncPath(string uncPath, string host)
        {
            try { System.Diagnostics.Process.Start("explorer.exe", "\"" + uncPath + "\""); }
            catch { if (!string.IsNullOrEmpty(host)) TryConnectWithCredential(host, uncPath); }
        }

        /// <summary>
        /// Connects with the values from the dialog. Only on success, and only when saving is
        /// ticked, is any stored entry for host replaced by one with an encrypted password; then
        /// Explorer is started again.
        /// </summary>
        private void TryConnectWithCredential(string host, string uncPath)
        {
            CredentialEntry existing = null;
            foreach (var c in _settings.Credentials)
                if (c.Host == host) { existing = c; break; }

            using (var dlg = new CredentialDialog(host, existing != null ? existing.Username : ""))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    bool success = Win32Net.ConnectShare(@"\\" + host, dlg.Username, dlg.Password);
                    if (success)
                    {
                        if (dlg.SaveCredential)
                        {
                            _settings.Credentials.RemoveAll(c => c.Host == host);
                            _settings.Credentials.Add(new CredentialEntry
                            {
                                Host = host, Username = dlg.Username,
                                EncryptedPassword = CryptoHelper.Encrypt(dlg.Password)
                            });
                            SettingsManager.Save(_settings);
                        }
                        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + uncPath + "\""); } catch { }
                    }
                    else
                        MessageBox.Show("连接失败，请检查用户名或密码", "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ============================================================
        // 访问密码
        // ============================================================
        private void OnCredentialClick(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedHost))
            { MessageBox.Show("请先在左侧列表中选择一台主机", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            SetCredentialFor(_selectedHost);
        }

        /// <summary>
        /// Stores the credential without testing a connection; GetSharesSync uses it on the next
        /// scan of this exact host string. Cancelling, or leaving saving unticked, changes nothing.
        /// </summary>
        private void SetCredentialFor(string host)
        {
            CredentialEntry existing = null;
            foreach (var c in _settings.Credentials)
                if (c.Host == host) { existing = c; break; }
            using (var dlg = new CredentialDialog(host, existing != null ? existing.Username : ""))
            {
                if (dlg.ShowDialog() == DialogResult.OK && dlg.SaveCredential)
                {
                    _settings.Credentials.RemoveAll(c => c.Host == host);
                    _settings.Credentials.Add(new CredentialEntry
                    {
                        Host = host, Username = dlg.Username,
                        EncryptedPassword = CryptoHelper.Encrypt(dlg.Password)
                    });
                    SettingsManager.Save(_settings);
                    SetStatus("已保存 " + host + " 的访问凭据");
                }
            }
        }

        // ============================================================
        // 网段填充 + 按钮构建
        // ============================================================
        private void PopulateSubnetCombo()
        {
            // Produces one entry per IPv4 address on each interface that is up and not loopback,
            // skipping link-local and loopback addresses. Each entry is the first three octets,
            // then in brackets the interface name cut to 18 characters and the full address. For
            // example, interface 'LongInterfaceName12345' with A.B.C.D gives 'A.B.C
            // [LongInterfaceName1 / A.B.C.D]'.
            var prev = cmbSubnet != null ? cmbSubnet.Text : "";
            var items = new List<string>();
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string ipStr = ua.Address.ToString();
                        if (ipStr.StartsWith("169.254") || ipStr == "127.0.0.1") continue;
                        string[] octs = ipStr.Split('.');
                        if (octs.Length != 4) continue;
                        string sub = octs[0] + "." + octs[1] + "." + octs[2];
                        string nicDesc = nic.Name;
                        if (nicDesc.Length > 18) nicDesc = nicDesc.Substring(0, 18);
                        string display = sub + "  [" + nicDesc + " / " + ipStr + "]";
                        // Duplicates are judged on the whole display text, so two addresses in one
                        // prefix on the same interface give two entries.
                        if (!items.Contains(display)) items.Add(display);
                    }
                }
            }
            catch { }
            // The list stays empty if enumeration threw. The earlier text is restored after the
            // items are replaced, and the first item is selected only when there was no text.
            if (cmbSubnet != null)
            {
                cmbSubnet.Items.Clear();
                foreach (string item in items) cmbSubnet.Items.Add(item);
                if (!string.IsNullOrEmpty(prev))
                    cmbSubnet.Text = prev;
                else if (cmbSubnet.Items.Count > 0)
                    cmbSubnet.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Creates a flat, borderless colored button. Hover shows the color lightened by 0.2 and a
        /// press shows it darkened by 0.1.
        /// </summary>
        private Button MakeBtn(string text, Color color, int x, int y, int w, int h)
        {
            var btn = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.2f);
            btn.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(color, 0.1f);
            return btn;
        }
    }
}
