// Stand-in for the game's plugin host, which cannot run here. It loads a plugin from plugins/, runs
// its fibers once a frame (about 60 a second), reads console commands from standard input and prints
// each kind of output on its own tagged line. The commands are listed in README.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Rage.Attributes;

[assembly: InternalsVisibleTo("RAGENativeUI")]

namespace Rage
{
    internal static class Host
    {
        private static readonly object printLock = new object();
        internal static readonly Ped Player = new Ped();

        private static MethodInfo exitPoint;
        private static Dictionary<string, MethodInfo> commands;
        private static uint waitUntil;
        private static int busyFrames;
        private static string screen = "nothing drawn";
        private static int keyboardState = -1;
        private static string keyboardResult;
        private static volatile string updateVersion;
        private static int port;

        internal static void Print(string kind, string text)
        {
            lock (printLock)
                Console.WriteLine($"[{kind}] {text.Replace("\n", " ")}");
        }

        private static void Main()
        {
            StartWebServer();
            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    input.Add(line.Trim());
                input.CompleteAdding();
            }) { IsBackground = true }.Start();

            Stopwatch clock = Stopwatch.StartNew();
            for (long frame = 1; ; frame++)
            {
                Input.NextFrame();
                if (busyFrames > 0)
                    busyFrames--;
                else if (Game.GameTime >= waitUntil)
                {
                    string line = null;
                    while (input.TryTake(out line) && (line.Length == 0 || line.StartsWith("#"))) { }
                    if (line != null)
                        Execute(line);
                    else if (input.IsCompleted)
                        break;
                }
                Player.Update();
                GameFiber.RunFrame();
                if (Player.CurrentVehicle != null && Input.IsJustDown(Keys.F) && !Input.IsDisabled(GameControl.VehicleExit))
                    Player.Tasks.LeaveVehicle(LeaveVehicleFlags.None);
                Render();
                Input.EndFrame();

                // Game time advances a fixed 1000/60 ms per frame, rounded down from the frame
                // count: frames 1, 2 and 3 give 16, 33 and 50 ms. In the game, frames vary in
                // length.
                Game.GameTime = (uint)(frame * 1000 / 60);
                long ahead = Game.GameTime - clock.ElapsedMilliseconds;
                if (ahead > 0)
                    Thread.Sleep((int)ahead);
            }
            Unload(true);
            Environment.Exit(0);
        }

        private static void Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string argument = words.Length > 1 ? words[1] : "";
            Vehicle vehicle = Player.CurrentVehicle;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "loadplugin": Load(argument); break;
                    case "unloadplugin": Unload(false); break;
                    case "wait": waitUntil = Game.GameTime + uint.Parse(argument); break;
                    case "entervehicle": Player.Enter(new Vehicle(argument, words.Length < 3 || words[2] != "bike")); break;
                    case "leavevehicle": Player.Enter(null); break;
                    case "engine": vehicle.IsEngineOn = argument == "on"; break;
                    case "speed": vehicle.Speed = float.Parse(argument, CultureInfo.InvariantCulture); break;
                    case "health": vehicle.Health = int.Parse(argument); break;
                    case "die": Player.IsDead = true; break;
                    case "press": Input.Set(argument, true, true); busyFrames = 1; break;
                    case "hold": Input.Set(argument, true, false); break;
                    case "release": Input.Set(argument, false, false); break;
                    case "type":
                        if (keyboardState != 0)
                            throw new InvalidOperationException("The on-screen keyboard is not open");
                        // "type hello" gives state 1 with the text "hello". "type" alone has been
                        // trimmed to four characters, so it gives state 2 and a null result. These
                        // are the codes the game uses for a finished keyboard and a cancelled one.
                        keyboardResult = line.Length > 5 ? line.Substring(5) : null;
                        keyboardState = keyboardResult == null ? 2 : 1;
                        break;
                    case "status": Print("status", Player.Describe()); break;
                    case "serveupdate": updateVersion = argument; break;
                    default:
                        if (commands == null || !commands.TryGetValue(words[0], out MethodInfo command))
                            throw new ArgumentException($"Unknown command {words[0]}");
                        GameFiber.StartNew(() => command.Invoke(null, null), command.Name);
                        break;
                }
            }
            catch (Exception e)
            {
                Print("host", $"{line}: {e.Message}");
            }
        }

        private static void Load(string file)
        {
            // Only one plugin can be loaded at a time here, while the real host runs several
            // plugins side by side.
            if (exitPoint != null)
                throw new InvalidOperationException("A plugin is already loaded");
            // Loaded from its bytes, so that a plugin loaded again starts with fresh static state.
            Assembly plugin = Assembly.Load(File.ReadAllBytes(Path.Combine("plugins", file)));
            PluginAttribute info = plugin.GetCustomAttribute<PluginAttribute>();
            exitPoint = Find(plugin, info.ExitPoint);
            commands = plugin.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(method => method.IsDefined(typeof(ConsoleCommandAttribute)))
                .ToDictionary(method => method.Name.StartsWith("Command_") ? method.Name.Substring(8) : method.Name, StringComparer.OrdinalIgnoreCase);
            GameFiber.StartNew((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), Find(plugin, info.EntryPoint)), file);
        }

        private static MethodInfo Find(Assembly plugin, string fullName)
        {
            int dot = fullName.LastIndexOf('.');
            return plugin.GetType(fullName.Substring(0, dot)).GetMethod(fullName.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Calls the exit point, then ends every fiber of the plugin, the calling one last.
        /// </summary>
        internal static void Unload(bool exiting)
        {
            MethodInfo exit = exitPoint;
            if (exit == null)
                return;
            exitPoint = null;
            commands = null;
            exit.Invoke(null, new object[] { exiting });
            GameFiber.EndAll();
        }

        private static void Render()
        {
            var graphics = new Graphics();
            try
            {
                Game.Render(graphics);
            }
            catch (Exception e)
            {
                Print("host", $"RawFrameRender: {e}");
            }
            string drawn = graphics.Drawn.Count == 0 ? "nothing drawn" : string.Join("; ", graphics.Drawn);
            if (drawn != screen)
                Print("screen", drawn);
            screen = drawn;
        }

        internal static object CallNative(string name, object[] arguments)
        {
            switch (name)
            {
                case "isdisabledcontroljustpressed":
                    // Only VehicleExit is answered here, as a fresh press of F; every other
                    // control reads as not pressed, unlike in the game.
                    return Convert.ToInt32(arguments[1]) == (int)GameControl.VehicleExit && Input.IsJustDown(Keys.F);
                case "isusingkeyboardandmouse": return Input.UsingKeyboard;
                case "getdisplaynamefromvehiclemodel": return ((Model)arguments[0]).Name;
                case "setpedtoragdoll":
                    ((Ped)arguments[0]).RagdollUntil = Game.GameTime + Convert.ToUInt32(arguments[1]);
                    return null;
                // Controller vibration is ignored here.
                case "setpadshake": return null;
                case "disableallcontrolactions":
                    // The input group argument is ignored: every control counts as disabled until
                    // Input.EndFrame at the end of this frame.
                    Input.AllDisabled = true;
                    return null;
                case "displayonscreenkeyboard":
                    keyboardState = 0;
                    Print("screen", "on-screen keyboard open");
                    return null;
                case "updateonscreenkeyboard": return keyboardState;
                case "getonscreenkeyboardresult": return keyboardResult;
                default:
                    Print("log", $"Native {name} is not simulated");
                    return null;
            }
        }

        /// <summary>
        /// The update check and the error reports go to https addresses that cannot be reached
        /// here: every https request is sent to this server on the loopback address instead.
        /// </summary>
        private static void StartWebServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            new Thread(() =>
            {
                while (true)
                    Serve(server.GetContext());
            }) { IsBackground = true }.Start();
            WebRequest.RegisterPrefix("https://", new Redirect());
        }

        private static void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            if (context.Request.HttpMethod == "POST")
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Dictionary<string, string> form = body.Split('&').Select(pair => pair.Split('='))
                    .ToDictionary(pair => Decode(pair[0]), pair => Decode(pair.Length > 1 ? pair[1] : ""));
                form.TryGetValue("username", out string username);
                form.TryGetValue("content", out string content);
                Print("webhook", $"{username}: {content}");
                response.StatusCode = 204;
            }
            else if (updateVersion != null)
            {
                byte[] version = Encoding.UTF8.GetBytes(updateVersion);
                response.OutputStream.Write(version, 0, version.Length);
            }
            else
                response.StatusCode = 404;
            response.Close();
        }

        private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

        private sealed class Redirect : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                WebRequest request = WebRequest.CreateDefault(new Uri($"http://127.0.0.1:{port}{uri.PathAndQuery}"));
                request.Proxy = null;
                return request;
            }
        }
    }

    /// <summary>
    /// Keys and controller buttons: what is down in this frame and in the one before, and the
    /// controls disabled for this frame.
    /// </summary>
    internal static class Input
    {
        private static readonly HashSet<object> down = new HashSet<object>();
        private static readonly HashSet<object> before = new HashSet<object>();
        private static readonly HashSet<GameControl> disabled = new HashSet<GameControl>();
        private static object pressed;
        internal static bool UsingKeyboard = true;
        internal static bool AllDisabled;

        internal static void NextFrame()
        {
            before.Clear();
            before.UnionWith(down);
            if (pressed != null)
                down.Remove(pressed);
            pressed = null;
        }

        internal static void EndFrame()
        {
            disabled.Clear();
            AllDisabled = false;
        }

        internal static void Set(string name, bool isDown, bool once)
        {
            object key = Enum.TryParse(name, true, out Keys keyboardKey) ? keyboardKey : (object)(ControllerButtons)Enum.Parse(typeof(ControllerButtons), name, true);
            if (isDown)
            {
                UsingKeyboard = key is Keys;
                down.Add(key);
            }
            else
                down.Remove(key);
            if (once)
                pressed = key;
        }

        internal static bool IsDown(object key) => down.Contains(key);
        internal static bool IsJustDown(object key) => down.Contains(key) && !before.Contains(key);
        internal static bool IsDisabled(GameControl control) => AllDisabled || disabled.Contains(control);

        internal static void Disable(GameControl control, bool disable)
        {
            if (disable)
                disabled.Add(control);
            else
                disabled.Remove(control);
        }
    }
}
