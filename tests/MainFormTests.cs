using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using DigitalLoader.Stubs;
using Xunit;

namespace DigitalLoader.Tests
{
    /// <summary>
    /// Настоящая MainForm: настройки — в DigitalLoader.json рядом с exe, как их читает программа.
    /// Файл общий, поэтому все тесты формы в одном классе и идут по очереди.
    /// </summary>
    public sealed class MainFormTests : IDisposable
    {
        // адреса GitHub форма читает раз на процесс — один стенд на все тесты
        private static readonly int HubPort = FreePort();
        private static readonly string Releases = TempDir();
        private static readonly GitHubStub Hub = new GitHubStub(HubPort, Releases);

        private readonly string _dir = TempDir();
        private MainForm _form;

        private string Dest { get { return Path.Combine(_dir, "DigitalLauncher.exe"); } }

        public void Dispose()
        {
            if (_form != null) _form.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ClosedChannel_OffersRetry_ThatChecksAgain()
        {
            int port = FreePort();
            Release("1.2.0", null);
            Open(", \"manifest\": \"http://127.0.0.1:" + port + "/o/r/releases/latest/download/latest.json\"");
            WaitFor("Канал недоступен");
            Assert.True(Button("_primary").Enabled);
            Assert.Equal("Повторить", Button("_primary").Text);

            using (new GitHubStub(port, Releases))
            {
                Button("_primary").Press();
                WaitFor("Последняя версия 1.2.0");
                Assert.Equal("Скачать", Button("_primary").Text);
            }
        }

        [Theory]
        [InlineData("Launcher.exe")]   // манифест называет exe относительно себя
        [InlineData(null)]             // exe не назван — адрес собирается из ReleaseBase
        public void NewestRelease_FromApi_ReplacesLauncherOnEnter(string exeName)
        {
            byte[] served = Release("1.3.0", exeName);
            File.Copy(Application.ExecutablePath, Dest);
            string installed = FileVersionInfo.GetVersionInfo(Dest).ProductVersion;
            Open("");
            WaitFor("Последняя версия 1.3.0");
            Assert.Contains("2 МБ → " + Dest, Label("_detail"));
            Assert.Contains("На диске уже стоит " + installed + " —", Label("_detail"));

            typeof(MainForm).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(_form, new object[] { new KeyEventArgs(Keys.Enter) });
            WaitFor("Готово — лаунчер установлен");
            Assert.Equal(served, File.ReadAllBytes(Dest));
            Assert.False(File.Exists(Dest + ".part"));
            Assert.Equal("Запустить лаунчер", Button("_primary").Text);
        }

        [Fact]
        public void RelativeDest_LandsInCurrentFolder()
        {
            Release("1.5.0", null);
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _dir;
            try
            {
                Open("", "DigitalLauncher.exe");
                WaitFor("Последняя версия 1.5.0");
                Button("_primary").Press();
                WaitFor("Готово — лаунчер установлен");
                Assert.True(File.Exists(Dest));
            }
            finally { Environment.CurrentDirectory = cwd; }
        }

        [Fact]
        public void ShaMismatch_FailsWithoutWritingTarget()
        {
            Release("1.4.0", null, new string('0', 64));
            Open("");
            WaitFor("Последняя версия 1.4.0");
            Button("_primary").Press();
            WaitFor("Скачивание не удалось");
            Assert.False(File.Exists(Dest));
            Assert.False(File.Exists(Dest + ".part"));
            Assert.Equal("Повторить", Button("_primary").Text);
        }

        [Fact]
        public void PressDuringDownload_Cancels()
        {
            // сервер отдаёт первый кусок и ждёт, пока тест не нажмёт «Отменить»
            int port = FreePort();
            var pressed = new ManualResetEventSlim();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                HttpListenerResponse r = http.GetContext().Response;
                var chunk = new byte[65536];
                r.ContentLength64 = chunk.Length * 16;
                try
                {
                    for (int i = 0; i < 16; i++)
                    {
                        r.OutputStream.Write(chunk, 0, chunk.Length);
                        r.OutputStream.Flush();
                        pressed.Wait();
                    }
                    r.Close();
                }
                catch (Exception) { /* загрузчик отменил и оборвал связь */ }
            });
            using (http)
            {
                Open(", \"url\": \"http://127.0.0.1:" + port + "/L.exe\"");
                WaitFor("Последняя версия —");
                Button("_primary").Press();
                Pump(() => File.Exists(Dest + ".part"), ".part");
                Button("_primary").Press();
                pressed.Set();
                WaitFor("Скачивание отменено");
            }
            Assert.Equal("Скачать", Button("_primary").Text);
            Assert.False(File.Exists(Dest + ".part"));
            Assert.False(File.Exists(Dest));
        }

        // ---------- помощники ----------

        private void Open(string settings, string dest = null)
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "DigitalLoader.json"),
                "{\"api\": \"http://127.0.0.1:" + HubPort + "\", \"github\": \"http://127.0.0.1:" + HubPort + "/\", " +
                "\"dest\": \"" + (dest ?? Dest) + "\"" + settings + "}");
            _form = new MainForm();
            _form.Show();
        }

        /// <summary>Кладёт единственный релиз v{version}: exe (2 МБ) и latest.json; exeName == null — манифест без exe.</summary>
        private static byte[] Release(string version, string exeName, string sha = null)
        {
            foreach (string old in Directory.GetDirectories(Releases)) Directory.Delete(old, true);
            string dir = Directory.CreateDirectory(Path.Combine(Releases, "v" + version)).FullName;
            var data = new byte[2 * 1024 * 1024];
            new Random().NextBytes(data);
            File.WriteAllBytes(Path.Combine(dir, exeName ?? "DigitalLauncher-" + version + "-portable.exe"), data);
            sha = sha ?? BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(Path.Combine(dir, "latest.json"), "{\"version\": \"" + version + "\", " +
                (exeName == null ? "" : "\"exe\": \"" + exeName + "\", ") +
                "\"exeSha256\": \"" + sha + "\", \"exeSize\": " + data.Length + "}");
            return data;
        }

        private T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        private AnimButton Button(string name) { return Field<AnimButton>(name); }
        private string Label(string name) { return Field<Label>(name).Text; }

        private void WaitFor(string status)
        {
            Pump(() => Label("_status") == status, status);
        }

        private void Pump(Func<bool> done, string what)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "не дождались «" + what + "»; статус «" + Label("_status") + "»");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
        }
    }
}
