/*
 * Drives MainForm through Driver's reflection helpers: each fact writes an AppSettings to the
 * settings file, builds the form, works its private controls by field name and checks the tree,
 * list views, status text and saved file. Scans target 127.0.0. Message boxes and dialogs block
 * inside a click, so Driver's answer timer is armed before the click that opens one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static LanShareScanner.Tests.Driver;

namespace LanShareScanner.Tests
{
    /// <summary>The main window's jobs, each scan on 127.0.0 inside stubs/lan.</summary>
    public class MainFormTests
    {
        static AppSettings Saved(params string[] favorites)
        {
            var saved = new AppSettings { LastSubnet = "127.0.0" };
            saved.SavedResults.Add(new ScanResultEntry { IP = "127.0.0.2", Shares = new List<string> { "Public", "Docs" } });
            saved.Favorites.AddRange(favorites);
            return saved;
        }

        /// <summary>
        /// Reads one column from every row; column 0 is the item's own text, higher numbers are
        /// subitems.
        /// </summary>
        static string[] Rows(ListView list, int column)
        {
            return list.Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToArray();
        }

        [Fact]
        public void StartShowsTheSavedState()
        {
            var saved = Saved("127.0.0.2");
            saved.SavedHostnames.Add(new HostnameEntry { IP = "127.0.0.2", Hostname = "fileserver", Ms = 3 });
            saved.DefaultStartTab = 1;
            using (var form = Start(saved, show: false))
            {
                var host = Get<TreeView>(form, "tvHosts").Nodes.Cast<TreeNode>().Single();
                // A host node reads as the IP followed by its share count in brackets, here 2 for
                // Public and Docs.
                Assert.Equal("127.0.0.2 (2)", host.Text);
                Assert.Equal(new[] { "Public", "Docs" }, host.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal("star_on", host.ImageKey);
                Assert.Equal(new[] { "fileserver" }, Rows(Get<ListView>(form, "lvHostnames"), 1));
                Assert.Equal(new[] { "127.0.0.2" }, Rows(Get<ListView>(form, "lvFavHosts"), 0));
                Assert.Equal(new[] { "2" }, Rows(Get<ListView>(form, "lvFavHosts"), 1));
                // DefaultStartTab picks the left tab by index, so 1 selects the second tab.
                Assert.Equal(1, Get<TabControl>(form, "tabLeft").SelectedIndex);
                Assert.Equal("127.0.0", Get<ComboBox>(form, "cmbSubnet").Text);
            }
        }

        [Fact]
        public void SubnetListHasOneEntryPerAdapterAddressAndRefreshKeepsTheText()
        {
            using (var form = Start(new AppSettings()))
            {
                var box = Get<ComboBox>(form, "cmbSubnet");
                // stubs/lan's adapter lan0 carries 192.0.2.5/24 and 169.254.3.4/16; lo is left out.
                Assert.Equal(new object[] { "192.0.2  [lan0 / 192.0.2.5]" }, box.Items.Cast<object>());
                // With no LastSubnet saved, the first adapter entry becomes the text; the 169.254
                // address produced no entry of its own.
                Assert.Equal("192.0.2  [lan0 / 192.0.2.5]", box.Text);
                box.Text = "127.0.0";
                // Refreshing rebuilds the item list from the adapters but leaves whatever the user
                // typed, here a subnet no adapter carries.
                Get<Button>(form, "btnRefreshNic").PerformClick();
                Assert.Equal(1, box.Items.Count);
                Assert.Equal("127.0.0", box.Text);
            }
        }

        [Fact]
        public void FullScanFindsSharesAndNamesAndSavesThem()
        {
            using (var form = Start(new AppSettings()))
            {
                ScanAll(form, "127.0.0");
                var host = Get<TreeView>(form, "tvHosts").Nodes.Cast<TreeNode>().Single();
                Assert.Equal("127.0.0.2 (2)", host.Text);
                Assert.Equal(new[] { "Public", "Team Docs" }, host.Nodes.Cast<TreeNode>().Select(n => n.Text));
                var names = Get<ListView>(form, "lvHostnames");
                Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3" }, Rows(names, 0));
                Assert.Equal(new[] { "localhost", "fileserver", "secure-nas" }, Rows(names, 1));
                // The counts come from the tree's one host with shares and the three resolved
                // names.
                Assert.Equal("扫描完成 — 共发现 1 台有共享，3 台解析到主机名", Status(form));
                // One progress step per host address .1 through .254, so a finished scan ends at
                // 254.
                Assert.Equal(254, Get<ToolStripProgressBar>(form, "progressBar").Value);
                Assert.True(Get<Button>(form, "btnScan").Enabled);

                var saved = SettingsManager.Load();
                Assert.Equal("127.0.0", saved.LastSubnet);
                Assert.Equal(new[] { "Public", "Team Docs" }, saved.SavedResults.Single(r => r.IP == "127.0.0.2").Shares);
                Assert.Equal(new[] { "localhost", "fileserver", "secure-nas" }, saved.SavedHostnames.Select(h => h.Hostname));
            }
        }

        [Fact]
        public void StopEndsTheScanBeforeAllHostsAreTaken()
        {
            using (var form = Start(new AppSettings()))
            {
                var progress = Get<ToolStripProgressBar>(form, "progressBar");
                Get<ComboBox>(form, "cmbSubnet").Text = "127.0.0";
                Get<Button>(form, "btnScan").PerformClick();
                Assert.True(Get<Button>(form, "btnStop").Enabled);
                // Waiting for the first finished host makes sure Stop lands in the middle of the
                // scan.
                Pump(() => progress.Value > 0);
                Get<Button>(form, "btnStop").PerformClick();
                // Stop updates the status and swaps the buttons at once, yet the worker still
                // reports 扫描完成 when it winds down, which the next wait relies on.
                Assert.Equal("已停止扫描", Status(form));
                Assert.True(Get<Button>(form, "btnScan").Enabled);
                Assert.False(Get<Button>(form, "btnStop").Enabled);
                Pump(() => Status(form).StartsWith("扫描完成"));
                // A value from 1 to 200 shows that hosts still queued were skipped rather than
                // probed.
                Assert.InRange(progress.Value, 1, 200);

                // A scan started again before the stopped one ends is not cut short by its end.
                Get<Button>(form, "btnScan").PerformClick();
                Pump(() => progress.Value > 0);
                Get<Button>(form, "btnStop").PerformClick();
                Get<Button>(form, "btnScan").PerformClick();
                Pump(() => Status(form).StartsWith("扫描完成"));
                // Reaching 254 with the full tree shows the old run's end neither reset the
                // progress nor cut the new run short.
                Assert.Equal(254, progress.Value);
                Assert.Equal("127.0.0.2 (2)", Get<TreeView>(form, "tvHosts").Nodes.Cast<TreeNode>().Single().Text);
            }
        }

        [Fact]
        public void FavouritesScanStartsWhenShownAndLeavesTheTree()
        {
            var saved = new AppSettings();
            saved.SavedResults.Add(new ScanResultEntry { IP = "127.0.0.3", Shares = new List<string> { "Old" } });
            saved.Favorites.AddRange(new[] { "127.0.0.2", "127.0.0.9" });
            using (var form = Start(saved))
            {
                Pump(() => Status(form).StartsWith("收藏扫描完成"));
                Assert.Equal("收藏扫描完成 — 发现 1 台有共享", Status(form));
                var favourites = Get<ListView>(form, "lvFavHosts");
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.9" }, Rows(favourites, 0));
                Assert.Equal(new[] { "2", "-" }, Rows(favourites, 1));
                // The favourites scan fills only the favourites list; the tree keeps the one saved
                // host.
                Assert.Equal(new[] { "127.0.0.3 (1)" }, Get<TreeView>(form, "tvHosts").Nodes.Cast<TreeNode>().Select(n => n.Text));
            }
        }

        [Fact]
        public void FavouriteOnAndOffFromTheButtonAndTheTreeMenu()
        {
            using (var form = Start(Saved()))
            {
                var tree = Get<TreeView>(form, "tvHosts");
                // btnFav acts on the selected tree node and shows a message when none is selected.
                tree.SelectedNode = tree.Nodes[0];
                Get<Button>(form, "btnFav").PerformClick();
                var host = tree.Nodes[0];
                Assert.Equal("star_on", host.ImageKey);
                Assert.True(host.NodeFont.Bold);
                Assert.Equal(new[] { "127.0.0.2" }, Rows(Get<ListView>(form, "lvFavHosts"), 0));
                Assert.Equal(new[] { "127.0.0.2" }, SettingsManager.Load().Favorites);

                var menu = RightClick(form, tree.Nodes[0]);
                Assert.Equal("取消收藏", menu.Items[0].Text);
                menu.Items[0].PerformClick();
                Assert.Equal("host", tree.Nodes[0].ImageKey);
                Assert.False(tree.Nodes[0].NodeFont.Bold);
                Assert.Empty(Get<ListView>(form, "lvFavHosts").Items);
                Assert.Empty(SettingsManager.Load().Favorites);
            }
        }

        /// <summary>
        /// Calls the form's private mouse-down handler with a right click five pixels into the
        /// node's row, at half its height, then returns the menu the handler left on the tree,
        /// which is null when it gives none.
        /// </summary>
        static ContextMenuStrip RightClick(MainForm form, TreeNode node)
        {
            var tree = node.TreeView;
            var at = new System.Drawing.Point(node.Bounds.X + 5, node.Bounds.Y + node.Bounds.Height / 2);
            Call(form, "OnTreeMouseDown", tree, new MouseEventArgs(MouseButtons.Right, 1, at.X, at.Y, 0));
            return tree.ContextMenuStrip;
        }

        [Fact]
        public void BrowsingShowsSharesWithUncPathsAndShareNodesGetNoMenu()
        {
            using (var form = Start(Saved("127.0.0.2")))
            {
                // Waiting for the favourites scan matters for the last check, which reads the
                // scanned shares rather than the saved ones.
                Pump(() => Status(form).StartsWith("收藏扫描完成"));
                var tree = Get<TreeView>(form, "tvHosts");
                var shares = Get<ListView>(form, "lvShares");
                tree.SelectedNode = tree.Nodes[0];
                // The share list's second column holds the UNC path, \\ip\share, one row per share
                // of the selected host.
                Assert.Equal(new[] { @"\\127.0.0.2\Public", @"\\127.0.0.2\Docs" }, Rows(shares, 1));
                tree.SelectedNode = tree.Nodes[0].Nodes[1];
                Assert.Equal(new[] { "Docs" }, Rows(shares, 0));


                // The expand/collapse toggle is the only button in the only panel on the first
                // tab; each click flips the host nodes and its label shows － while they are
                // expanded.
                var toggle = Get<TabControl>(form, "tabLeft").TabPages[0].Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single();
                toggle.PerformClick();
                Assert.True(tree.Nodes[0].IsExpanded);
                Assert.Equal("－", toggle.Text);
                toggle.PerformClick();
                Assert.False(tree.Nodes[0].IsExpanded);

                Assert.NotNull(RightClick(form, tree.Nodes[0]));
                tree.Nodes[0].Expand();
                Assert.Null(RightClick(form, tree.Nodes[0].Nodes[0]));

                Get<TabControl>(form, "tabLeft").SelectedIndex = 2;
                Get<ListView>(form, "lvFavHosts").Items[0].Selected = true;
                // Picking a favourite shows the shares its scan found, Team Docs, not the saved
                // Docs.
                Assert.Equal(new[] { "Public", "Team Docs" }, Rows(shares, 0));
            }
        }

        [Fact]
        public void DefaultTabIsSavedAtOnceAndSelectedAtTheNextStart()
        {
            // Changing the combo saves at once; the form is disposed without any other save.
            using (var form = Start(new AppSettings(), show: false))
                Get<ComboBox>(form, "cmbDefaultTab").SelectedIndex = 2;
            Assert.Equal(2, SettingsManager.Load().DefaultStartTab);
            using (var form = new MainForm())
                Assert.Equal("⭐ 收藏", Get<TabControl>(form, "tabLeft").SelectedTab.Text);
        }

        [Fact]
        public void MessagesWhenThereIsNothingToScanOrChoose()
        {
            using (var form = Start(new AppSettings()))
            {
                Get<ComboBox>(form, "cmbSubnet").Text = " ";
                // MessageFrom arms its answer before the click because the message box blocks
                // inside PerformClick.
                Assert.StartsWith("请输入要扫描的网段", MessageFrom(Get<Button>(form, "btnScan").PerformClick));
                Get<TabControl>(form, "tabLeft").SelectedIndex = 2;
                Assert.Equal("收藏列表为空", MessageFrom(Get<Button>(form, "btnScanFav").PerformClick));
                Assert.Equal("请先在左侧列表中选择一台主机", MessageFrom(Get<Button>(form, "btnFav").PerformClick));
                Assert.Equal("请先在左侧列表中选择一台主机", MessageFrom(Get<Button>(form, "btnCredential").PerformClick));
                Assert.Equal("请先选择一台主机或共享文件夹", MessageFrom(Get<Button>(form, "btnOpenShare").PerformClick));
                Assert.True(Get<Button>(form, "btnScan").Enabled);
            }
        }

        [Fact]
        public void NetViewListsPlainSharesOnly()
        {
            using (var form = new MainForm())
            {
                // English output: rows below the dashes are kept only when their type is Disk and
                // the name has no trailing $, so ADMIN$ and both printers drop out, Team Docs
                // stays whole, and Late after the completion line is not read.
                const string english = "Shared resources at \\\\HOST\r\n\r\nShare name  Type   Used as  Comment\r\n\r\n" +
                    "-------------------------------------------------------------------------------\r\n" +
                    "ADMIN$      Disk            Remote Admin\r\nPublic      Disk\r\nHP_Laser    Print           Office\r\n" +
                    "MyPrinter   Print\r\nTeam Docs   Disk            Team documents\r\nThe command completed successfully.\r\nLate  Disk\r\n";
                Assert.Equal(new[] { "Public", "Team Docs" }, (List<string>)Call(form, "ParseNetView", english));
                // Chinese output with a box-drawing rule and bare \n line ends follows the same
                // rules: IPC$ is dropped and 后来 after the completion line is ignored.
                const string chinese = "在 \\\\HOST 的共享资源\n\n共享名  类型  使用为  注释\n\n" +
                    "───────────────────────────────\n资料    Disk\nIPC$    IPC   远程 IPC\n命令成功完成。\n后来  Disk\n";
                Assert.Equal(new[] { "资料" }, (List<string>)Call(form, "ParseNetView", chinese));
                Assert.Empty((List<string>)Call(form, "ParseNetView", "System error 53 has occurred.\n"));
            }
        }

        [Fact]
        public void CleanSubnetDropsTheAdapterAndTrailingDots()
        {
            using (var form = new MainForm())
            {
                var box = Get<ComboBox>(form, "cmbSubnet");
                // A combo entry keeps its adapter suffix in brackets; only the dotted prefix
                // before it is the subnet.
                box.Text = "192.168.1  [eth0 / 192.168.1.5]";
                Assert.Equal("192.168.1", Call(form, "GetCleanSubnet"));
                box.Text = " 127.0.0. ";
                Assert.Equal("127.0.0", Call(form, "GetCleanSubnet"));
            }
        }
    }
}
