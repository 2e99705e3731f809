/*
 * Plays the board's appearance in the PnP list and checks that the library finds it, opens its
 * port and sends the divider. It also checks that each plug-in and unplug is reported through
 * OnDataConnectionChange, that commands are dropped while unplugged, and that the library tries
 * again after a port fails to open. A parent device listed without a port must be passed over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // J1: find the board among the PnP devices, open its port, follow plug-in and unplug.
    public class ConnectionTests : DynoTest
    {
        // The board's USB parent device, listed before it, has no port in its caption.
        private const string Parent = @"USB\VID_04B4&PID_1234\5&2F1A&0&1" + "\tUSB Composite Device";

        /// <summary>
        /// The parent line is removed after the base teardown, so the next test starts from a PnP
        /// list without it.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Device.List(Parent, false);
        }

        [Fact]
        public void ListedBoardIsOpenedAndGetsTheToothDivider()
        {
            Default.pulseDivider = 3;
            Device.List(Parent, true);
            Connect();
            Assert.True(dyno.dynoConnectionEstablished);
            Device.Assert(() => board.Received == "Divider:3");
        }

        [Fact]
        public void BoardPluggedInAndOutIsFollowed()
        {
            Connect(false);
            Assert.False(dyno.dynoConnectionEstablished);
            List<bool> changes = new List<bool>();
            dyno.OnDataConnectionChange += (sender, e) => { lock (changes) changes.Add(e.dynoConnected); };

            board.Plug(true);
            Device.Assert(() => { lock (changes) return changes.Count == 1; });
            Assert.True(changes[0]);
            Device.Assert(() => board.Received == "Divider:1");

            board.Plug(false);
            Device.Assert(() => { lock (changes) return changes.Count == 2; });
            Assert.False(changes[1]);
            Assert.False(dyno.dynoConnectionEstablished);
            dyno.ProgramBrake(50, 50);      // J3: commands are dropped while not connected
            Thread.Sleep(200);
            Assert.Equal("Divider:1", board.Received);

            // A line starting with firmware 1.17 makes the next connection send one divider per
            // input; Received still holds the first connection's Divider:1 ahead of them.
            dyno.serialPortParse("1.17" + SampleTests.LineA.Substring(4));
            board.Plug(true);       // firmware 1.17 takes a divider per line
            Device.Assert(() => board.Received == "Divider:1Divider1:1Divider2:1");
        }

        [Fact]
        public void BoardWhosePortFailsToOpenIsTriedAgainOnTheNextArrival()
        {
            Connect(false);
            List<bool> changes = new List<bool>();
            dyno.OnDataConnectionChange += (sender, e) => { lock (changes) changes.Add(e.dynoConnected); };
            // Moving the pty link away leaves the port's path missing, so opening it fails. The
            // test expects two failed attempts, each showing a message box that is closed on its
            // own thread.
            File.Move(board.Port, board.Port + ".away");
            board.Plug(true);
            for (int i = 0; i < 2; i++)     // each failed open shows a message box
            {
                Device.Assert(() => Application.OpenForms.Count > 0);
                Form box = Application.OpenForms[0];
                box.Invoke((Action)box.Close);
                Device.Assert(() => Application.OpenForms.Count == 0);
            }
            Device.Assert(() => { lock (changes) return changes.Count == 1; });
            Assert.False(changes[0]);
            Assert.False(dyno.dynoConnectionEstablished);

            File.Move(board.Port + ".away", board.Port);
            // Listing the parent adds a new line, which the watcher treats as an arrival. The
            // board's line is still listed, so the retry finds it and opens the restored port.
            Device.List(Parent, true);
            Device.Assert(() => { lock (changes) return changes.Count == 2; });
            Assert.True(changes[1]);
            Device.Assert(() => board.Received == "Divider:1");
        }
    }
}
