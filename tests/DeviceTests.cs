/*
 * Runs MainForm on its own UI thread with a real message loop, starts device.py with python3 as a
 * separate process, and checks the window through its controls. The constructor waits for Shown,
 * so the Load handler has already created form.terminal. Each control is read with form.Invoke,
 * and each status check polls the status label until its text starts with the expected prefix.
 * Dispose closes the form on its own thread, waits for that thread to end and then sends SIGTERM
 * to the device process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace com_terminal.Tests
{
    /// <summary>
    /// MainForm as Program runs it, against the device stand-in stubs/device.py on /dev/ttyUSB0
    /// (the test command preloads stubs/modemlines.so).
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// The stubs folder sits four levels above the test binaries folder.
        /// </summary>
        private static readonly string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");
        /// <summary>
        /// device.py gets this path, and UploadsFirmware expects the received firmware to be
        /// written there.
        /// </summary>
        private readonly string output = Path.GetTempFileName();
        private readonly MainForm form;
        private readonly Thread ui;
        private Process device;

        public DeviceTests()
        {
            var shown = new ManualResetEventSlim();
            MainForm mainForm = null;
            ui = new Thread(() =>
            {
                mainForm = new MainForm();
                mainForm.Shown += (s, e) => shown.Set();
                Application.Run(mainForm);
            });
            // Windows Forms needs an STA thread for its controls and dialogs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The test fails if the window is not shown within 10 seconds.
            Assert.True(shown.Wait(10000));
            form = mainForm;
        }

        public void Dispose()
        {
            // Close has to run on the UI thread, and closing the main form ends Application.Run,
            // so the Join below can return.
            form.Invoke((Action)form.Close);
            ui.Join();
            signal("TERM");
            device.WaitForExit();
        }

        private void startDevice()
        {
            device = Process.Start(new ProcessStartInfo("python3", $"\"{stubs}/device.py\" \"{output}\"") { UseShellExecute = false });
        }

        /// <summary>
        /// SIGTERM ends the stand-in, SIGUSR1 switches it off and on
        /// </summary>
        private void signal(string name)
        {
            // Uses the kill command with the signal name and the process id, and waits until kill
            // exits.
            Process.Start("kill", $"-{name} {device.Id}").WaitForExit();
        }

        private T ui_get<T>(Func<T> get)
        {
            // Invoke runs the delegate on the UI thread, waits for it and returns its result as
            // object, which is cast back to T.
            return (T)form.Invoke(get);
        }

        private void waitStatus(string text, int seconds = 10)
        {
            // Checks every 100 ms, up to seconds times 10 tries, so the default of 10 gives 100
            // checks, plus the time each Invoke takes.
            for (int i = 0; i < seconds * 10 && !ui_get(() => form.labelTimer.Text).StartsWith(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.StartsWith(text, ui_get(() => form.labelTimer.Text));
        }

        [Fact]
        public void StartsAndFindsDevice()
        {
            Assert.Equal("Пульт не подключен", ui_get(() => form.labelTimer.Text));
            Assert.False(ui_get(() => form.buttonLoad.Visible));
            Assert.Equal("", ui_get(() => form.textBoxLog.Text));

            startDevice();
            waitStatus("Пульт подключен");
            // Gives the queued BeginInvoke updates time to reach the other controls after the
            // status label has changed.
            Thread.Sleep(200);
            // Expects bytes 5 to 18 of the 0x55 frame, the 14 data bytes, as dash-separated hex
            // from BitConverter.
            Assert.Equal(BitConverter.ToString(Packet.Packet0x55, 5, 14), ui_get(() => form.labelDeviceInfo.Text));
            Assert.True(ui_get(() => form.buttonLoad.Visible));
            Assert.Contains(BitConverter.ToString(Packet.Packet0x55), ui_get(() => form.textBoxLog.Text));
        }

        private byte[] startUpload(int size)
        {
            startDevice();
            waitStatus("Пульт подключен");
            string path = Path.GetTempFileName();
            // Each byte is i*7 cut to 8 bits, so for i = 37 the value 259 becomes 3; 300 bytes
            // make pieces of 128, 128 and 44.
            byte[] firmware = Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(path, firmware);
            // Sets the same fields as a button click, on the UI thread, without opening the file
            // dialog.
            form.Invoke((Action)(() =>
            {
                form.terminal.sendedFile = new ByteFile(path);
                form.terminal.loadStatus = Terminal.LoadStatus.start;
            }));
            return firmware;
        }

        [Fact]
        public void UploadsFirmware()
        {
            byte[] firmware = startUpload(300);
            waitStatus("Прошивка завершена успешно за");
            Assert.Equal(firmware, File.ReadAllBytes(output));
        }

        [Fact]
        public void LosesSilentDevice()
        {
            startDevice();
            waitStatus("Пульт подключен");
            // SIGUSR1 silences the device, and the status must fall back within 3 seconds.
            signal("USR1");
            waitStatus("Пульт не подключен", 3);
            Thread.Sleep(200);
            Assert.False(ui_get(() => form.buttonLoad.Visible));
            // после повторного сканирования в списке только открытые порты, закрытые не копятся
            var ports = (List<SerialPort>)typeof(Terminal).GetField("scanedPorts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.terminal);
            // The list is locked while its ports are checked.
            lock (ports) { Assert.All(ports, port => Assert.True(port.IsOpen)); }
        }

        [Fact]
        public void FailsUploadOnSilence()
        {
            // 64 KiB is 512 pieces of 128 bytes, long enough for the upload to still be running
            // when the device goes silent.
            startUpload(64 * 1024);
            waitStatus("Прошивка идет");
            signal("USR1");
            // Allows 8 seconds so the 5-second silence limit named in the log message can pass.
            waitStatus("Ошибка", 8);
            Thread.Sleep(500);
            // Half a second later the label must still read exactly Ошибка, with no later status
            // written over it.
            Assert.Equal("Ошибка", ui_get(() => form.labelTimer.Text));
            Assert.Contains("device не отвечает более 5 секунд", ui_get(() => form.textBoxLog.Text));
        }
    }
}
