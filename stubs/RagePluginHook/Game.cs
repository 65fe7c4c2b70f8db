// Stand-in for the host's API (Game, GameFiber, natives and the ini file), with only the members that
// the plugin calls, each doing in the host stand-in what its name says.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Rage
{
    public static class Game
    {
        public static uint GameTime { get; internal set; }
        public static Player LocalPlayer { get; } = new Player();
        public static event EventHandler<GraphicsEventArgs> RawFrameRender;

        public static void LogTrivial(string text) => Host.Print("log", text);
        public static void DisplayNotification(string text) => Host.Print("notification", text);

        /// <summary>
        /// The texture dictionary and name are ignored in this stub, which prints only the title,
        /// subtitle and text; the host shows that texture as the notification's icon.
        /// </summary>
        public static void DisplayNotification(string textureDictionary, string textureName, string title, string subtitle, string text)
        {
            Host.Print("notification", $"{title} | {subtitle} | {text}");
        }

        /// <summary>
        /// The time is ignored here and the help is printed once, while in the host it sets how
        /// long the help text stays on screen.
        /// </summary>
        public static void DisplayHelp(string text, int time) => Host.Print("help", text);
        public static void UnloadActivePlugin() => Host.Unload(false);
        /// <summary>True only in the frame the key went down.</summary>
        public static bool IsKeyDown(Keys key) => Input.IsJustDown(key);
        public static bool IsKeyDownRightNow(Keys key) => Input.IsDown(key);
        /// <summary>True only in the frame the button went down.</summary>
        public static bool IsControllerButtonDown(ControllerButtons button) => Input.IsJustDown(button);
        public static bool IsControllerButtonDownRightNow(ControllerButtons button) => Input.IsDown(button);
        /// <summary>
        /// The index is ignored in this stub, while the host passes it to the game as the input
        /// group to disable the control in; as in the game, the disabling lasts only for this
        /// frame, since Input.EndFrame clears it.
        /// </summary>
        public static void DisableControlAction(int index, GameControl control, bool disable) => Input.Disable(control, disable);

        /// <summary>
        /// Only checks that the file exists and keeps its name; no image is read, whereas the host
        /// loads the picture into a texture that can be drawn.
        /// </summary>
        public static Texture CreateTextureFromFile(string filePath)
        {
            string path = filePath.Replace('\\', '/');
            if (!File.Exists(path))
                throw new FileNotFoundException("No texture file", path);
            return new Texture(Path.GetFileName(path));
        }

        internal static void Render(Graphics graphics) => RawFrameRender?.Invoke(null, new GraphicsEventArgs(graphics));
    }

    public sealed class Player
    {
        public Ped Character => Host.Player;
    }

    /// <summary>
    /// A fiber is a thread of its own, but only one fiber runs at a time: the host hands each due
    /// fiber its turn in every frame and waits until it yields, waits or ends.
    /// </summary>
    public sealed class GameFiber
    {
        private static readonly List<GameFiber> fibers = new List<GameFiber>();
        /// <summary>
        /// Each fiber runs on a thread of its own here, so thread-static state like this differs
        /// from fiber to fiber, while in the host the fibers take turns on the game's thread.
        /// </summary>
        [ThreadStatic] private static GameFiber current;
        private readonly Thread thread;
        private readonly SemaphoreSlim turn = new SemaphoreSlim(0);
        private readonly SemaphoreSlim paused = new SemaphoreSlim(0);
        private uint wakeTime;
        private volatile bool ended;

        private GameFiber(ThreadStart start, string name)
        {
            thread = new Thread(() =>
            {
                try
                {
                    turn.Wait();
                    current = this;
                    start();
                }
                catch (ThreadAbortException) { }
                catch (Exception e)
                {
                    Host.Print("host", $"Fiber {name} ended with {e}");
                }
                finally
                {
                    ended = true;
                    paused.Release();
                }
            }) { IsBackground = true };
        }

        public static GameFiber StartNew(ThreadStart start) => StartNew(start, null);

        public static GameFiber StartNew(ThreadStart start, string name)
        {
            var fiber = new GameFiber(start, name);
            lock (fibers)
                fibers.Add(fiber);
            fiber.thread.Start();
            return fiber;
        }

        public static void Yield() => Wait(0);

        /// <summary>Resumes once that much game time has passed, and never in the same frame.</summary>
        public static void Wait(int milliseconds)
        {
            GameFiber fiber = current;
            if (fiber == null)
            {
                Thread.Sleep(milliseconds);
                return;
            }
            fiber.wakeTime = Game.GameTime + (uint)milliseconds;
            fiber.paused.Release();
            fiber.turn.Wait();
        }

        internal static void RunFrame()
        {
            GameFiber[] due;
            lock (fibers)
                due = fibers.ToArray();
            foreach (GameFiber fiber in due)
            {
                if (fiber.ended || Game.GameTime < fiber.wakeTime)
                    continue;
                fiber.turn.Release();
                fiber.paused.Wait();
            }
            lock (fibers)
                fibers.RemoveAll(fiber => fiber.ended);
        }

        /// <summary>
        /// Ends every fiber with a ThreadAbortException; when called from a fiber, that one ends last.
        /// </summary>
        internal static void EndAll()
        {
            GameFiber[] all;
            lock (fibers)
            {
                all = fibers.ToArray();
                fibers.Clear();
            }
            foreach (GameFiber fiber in all.Where(fiber => fiber != current))
            {
                fiber.thread.Abort();
                fiber.thread.Join();
            }
            if (current != null)
                Thread.CurrentThread.Abort();
        }
    }

    public sealed class GraphicsEventArgs : EventArgs
    {
        internal GraphicsEventArgs(Graphics graphics) => Graphics = graphics;
        public Graphics Graphics { get; }
    }

    public sealed class Graphics
    {
        internal readonly List<string> Drawn = new List<string>();

        public void DrawTexture(Texture texture, System.Drawing.RectangleF rectangle)
        {
            Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} at {1},{2} size {3}x{4}", texture.Name, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
        }
    }

    public sealed class Texture
    {
        internal Texture(string name) => Name = name;
        internal string Name { get; }
    }

    /// <summary>
    /// An ini file: sections and keys match without case or surrounding spaces, values are
    /// trimmed, an absent key gives the default and a value that does not parse throws a
    /// FormatException. Backslashes in the path are separators.
    /// </summary>
    public sealed class InitializationFile
    {
        private readonly string path;

        public InitializationFile(string filePath) => path = filePath.Replace('\\', '/');

        public void Create()
        {
            if (!File.Exists(path))
                File.WriteAllText(path, "");
        }

        public T ReadEnum<T>(string section, string key, T defaultValue) where T : struct
        {
            string value = Read(section, key);
            if (value == null)
                return defaultValue;
            if (!Enum.TryParse(value, true, out T result))
                throw new FormatException($"{value} is not a {typeof(T).Name}");
            return result;
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            string value = Read(section, key);
            return value == null ? defaultValue : bool.Parse(value);
        }

        public int ReadInt32(string section, string key, int defaultValue)
        {
            string value = Read(section, key);
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public decimal ReadDecimal(string section, string key, decimal defaultValue)
        {
            string value = Read(section, key);
            return value == null ? defaultValue : decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        public string ReadString(string section, string key, string defaultValue) => Read(section, key) ?? defaultValue;

        /// <summary>
        /// Replaces the key's line in its section, or adds it at the end of the section (and the
        /// section when there is none). Every other line stays.
        /// </summary>
        public void Write(string section, string key, string value)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int end = -1;
            string current = null;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (IsSection(line, ref current))
                {
                    if (Same(current, section))
                        end = i + 1;
                }
                else if (Same(current, section) && line.Length > 0)
                {
                    if (IsKey(line, key))
                    {
                        lines[i] = $"{key}={value}";
                        File.WriteAllLines(path, lines);
                        return;
                    }
                    end = i + 1;
                }
            }
            if (end < 0)
            {
                lines.Add($"[{section}]");
                end = lines.Count;
            }
            lines.Insert(end, $"{key}={value}");
            File.WriteAllLines(path, lines);
        }

        private string Read(string section, string key)
        {
            string current = null;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                if (!IsSection(line.Trim(), ref current) && Same(current, section) && IsKey(line, key))
                    return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return null;
        }

        private static bool IsSection(string line, ref string current)
        {
            if (!line.StartsWith("[") || !line.EndsWith("]"))
                return false;
            current = line.Substring(1, line.Length - 2);
            return true;
        }

        private static bool IsKey(string line, string key) => line.IndexOf('=') > 0 && Same(line.Substring(0, line.IndexOf('=')), key);
        private static bool Same(string text, string name) => text != null && string.Equals(text.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

namespace Rage.Native
{
    /// <summary>
    /// The game's native functions, called by name (matched without case or underscores) with the
    /// result's type as the type argument.
    /// </summary>
    public static class NativeFunction
    {
        public static dynamic Natives { get; } = new NativeCaller();

        private sealed class NativeCaller : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                var typeArguments = (IList<Type>)binder.GetType().GetProperty("TypeArguments")?.GetValue(binder);
                Type type = typeArguments?.Count > 0 ? typeArguments[0] : null;
                result = Host.CallNative(binder.Name.Replace("_", "").ToLowerInvariant(), args);
                if (type != null)
                    result = result == null ? (type.IsValueType ? Activator.CreateInstance(type) : null) : Convert.ChangeType(result, type);
                return true;
            }
        }
    }
}

namespace Rage.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name) => Name = name;
        public string Name { get; }
        public string EntryPoint { get; set; }
        public string ExitPoint { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConsoleCommandAttribute : Attribute
    {
        public string Description { get; set; }
    }
}
