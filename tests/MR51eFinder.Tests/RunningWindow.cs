using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MR51eAssignAddress.Tests
{
    /// <summary>
    /// Runs the tool through its own Main on a UI thread, serving on loopback as the test config
    /// file says, and starts device stand-ins against it.
    /// </summary>
    public class RunningWindow : IDisposable
    {
        public MR51eFinder Form;
        private Thread uiThread;
        private List<Process> devices = new List<Process>();

        public RunningWindow()
        {
            Assert.Equal("lo", ConfigurationManager.AppSettings["networkInterface"]);
            uiThread = new Thread(() => MR51eFinder.Main(new string[0]));
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            WaitFor(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated);
            Form = (MR51eFinder)Application.OpenForms[0];
            // Runs once Form1_Load has returned.
            Call(() => Form.Text);
        }

        public T Call<T>(Func<T> function)
        {
            return (T)Form.Invoke(function);
        }

        public T Find<T>(string name) where T : Control
        {
            return Call(() => (T)Form.Controls.Find(name, true)[0]);
        }

        public Process StartDevice(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "MR51eDevice.exe 127.0.0.1 " + arguments);
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process device = Process.Start(start);
            devices.Add(device);
            return device;
        }

        /// <summary>
        /// Starts a stand-in, waits for it in the device list and selects it.
        /// </summary>
        public Process SelectDevice(string mac)
        {
            Process device = StartDevice(mac);
            ListBox list = Find<ListBox>("MR51e_MACs");
            WaitFor(() => Call(() => list.Items.Contains(mac)));
            Call(() => list.SelectedItem = mac);
            return device;
        }

        public bool Closed()
        {
            return uiThread.Join(10000);
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// The tool ends its process on close; here the server's socket is closed as well, so that
        /// the next test's window can bind the port again.
        /// </summary>
        public static void StopServer(object server)
        {
            ((Socket)Field(server, "socket")).Close();
        }

        public void Dispose()
        {
            foreach (Process device in devices)
            {
                if (!device.HasExited)
                {
                    device.Kill();
                }
            }
            if (uiThread.IsAlive)
            {
                Form.BeginInvoke(new Action(Form.Close));
                Assert.True(Closed(), "the window did not close");
            }
            StopServer(Field(Form, "mscServer"));
        }
    }
}
