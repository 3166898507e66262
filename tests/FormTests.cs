/*
 * Two xUnit tests. The first feeds packets through ConsumerRun, passes the raised process list to
 * a ProcessListCtrl by hand and checks the grid, a subscription request and clearing. The second
 * plays the server with a loopback UdpClient, checks the Connect packet the form sends, replies,
 * and pumps the message loop until the posted updates show.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;
using Zalnozo.Logging;

namespace LogClient.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Searches nested controls too; with no match the [0] throws and fails the test.
        /// </summary>
        static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Runs the window's message loop until the condition holds.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            // The form's updates are posted with BeginInvoke and run only while messages are
            // pumped; this polls every 10 ms for up to 5 seconds.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void ProcessListFillsTheGridAndNamesLines()
        {
            using (Form form = new Form())
            using (ConsumerRun run = new ConsumerRun())
            {
                ProcessListCtrl ctrl = new ProcessListCtrl();
                form.Controls.Add(ctrl);
                form.Show();
                List<object> raised = run.Feed(3,
                    ConsumerRun.Processes(1, 1001, "Alpha", 1002, "Beta"),
                    ConsumerRun.Message(2, 1002, LogLevel.Info, "up"));
                ctrl.HandleProcessListEvent(run.Consumer, (ProcessListEventArgs)raised[0]);
                // PID 1002 is in the fed list, so its name Beta sits between the level and the
                // PID.
                Assert.Equal("2 2026-12-13 10:00:00.125 Info Beta (1002): up", raised[1]);

                DataGridView grid = Find<DataGridView>(ctrl, "dataGridView1");
                Assert.Equal(2, ctrl.ProcessCount);
                // Rows follow the list order, and a new row's level reads Critical.
                Assert.Equal(new object[] { "Beta", 1002, "Critical" }, new object[] { grid[0, 1].Value, grid[1, 1].Value, grid[2, 1].Value });
                Assert.Equal("Alpha", grid[0, 0].Value);

                SubscriptionRequestEventArgs request = null;
                ctrl.SubscriptionRequestEvent += (s, e) => request = e;
                ctrl.IsConnected = true;
                grid[2, 1].Value = "Warning";
                Find<Button>(ctrl, "btnSendRequest").PerformClick();
                Assert.Equal(new[] { 1001, 1002 }, request.RequestList.ConvertAll(d => d.PID));
                // Levels go out as raw LogLevel values: the untouched row's Critical as 2, the
                // edited row's Warning as 4.
                Assert.Equal(new[] { 2, 4 }, request.RequestList.ConvertAll(d => d.Level));

                ctrl.ClearDataGrid();
                Assert.Equal(0, grid.Rows.Count);
                Assert.False(Find<Button>(ctrl, "btnSendRequest").Enabled || Find<Button>(ctrl, "btnStartStream").Enabled);
            }
        }

        [Fact]
        public void MainFormConnectsAndShowsTheServersProcesses()
        {
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (MainForm form = new MainForm())
            {
                // With this timeout Receive throws after 5 seconds instead of hanging if the form
                // sends nothing.
                server.Client.ReceiveTimeout = 5000;
                form.Show();
                Find<NumericUpDown>(form, "numPort").Value = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                Find<TextBox>(form, "txtUserName").Text = "admin";
                Find<TextBox>(form, "txtPassword").Text = "secret";
                Find<Button>(form, "btnConnect").PerformClick();

                IPEndPoint client = null;
                byte[] connect = server.Receive(ref client);
                Assert.Equal(LogMessageId.Connect, new Packet(connect).MsgType);
                // The lengths sit at offsets 10 and 14, 5 for "admin" and 6 for "secret", and the
                // strings run from offset 18 to the end.
                Assert.Equal(new[] { 5, 6 }, new[] { BitConverter.ToInt32(connect, 10), BitConverter.ToInt32(connect, 14) });
                Assert.Equal("adminsecret", Encoding.ASCII.GetString(connect, 18, connect.Length - 18));

                foreach (byte[] packet in new[] {
                    ConsumerRun.Build(1, LogMessageId.ConnectResponse, (byte)LogClientResponseEnum.Success),
                    ConsumerRun.Processes(2, 1001, "Alpha", 1002, "Beta") })
                {
                    server.Send(packet, packet.Length, client);
                }
                ProcessListCtrl ctrl = Find<ProcessListCtrl>(form, "processListCtrl1");
                // Waits for both replies: two rows in the grid, and Success has enabled the
                // request button.
                WaitFor(() => ctrl.ProcessCount == 2 && Find<Button>(ctrl, "btnSendRequest").Enabled);
                Assert.Equal("Beta", Find<DataGridView>(ctrl, "dataGridView1")[0, 1].Value);
                Assert.Equal("Connected", Find<Label>(form, "lblStatus").Text);

                byte[] failed = ConsumerRun.Build(3, LogMessageId.ConnectResponse, (byte)LogClientResponseEnum.AuthenticationFailed);
                server.Send(failed, failed.Length, client);
                WaitFor(() => Find<Label>(form, "lblStatus").Text == "Authentication error! Failed to connect with log server");
                // Closing runs FormClosing, which sends Disconnect to this socket and joins the
                // consumer before the using blocks dispose.
                form.Close();
            }
        }
    }
}
