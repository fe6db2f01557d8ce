// Stand-in for the game's dialog: each mod's Dialog/English.txt, fonts by name (drawing records the
// text, font and size), the dialog text parser and the textbox. FancyText.Parse,
// Textbox.RunRoutine and Textbox.Render are shaped so that their IL holds what the mod's
// manipulators look for.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Celeste.Mod;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste {
    public class Language {
        public string FontFace = "Renogare";
        public float FontFaceSize = 64f;
        public readonly Dictionary<string, string> Dialog = new(StringComparer.OrdinalIgnoreCase);
    }

    public static class Dialog {
        public static Language Language = new();

        /// <summary>Reads KEY=text entries; following lines without '=' go on the entry before; '#' lines are comments.</summary>
        public static void Load() {
            // Only the English.txt in each content folder is read here, into the one current
            // language; the game's Dialog.Load reads the dialog files of every language.
            foreach (string folder in Everest.Content.Folders) {
                string file = Path.Combine(folder, "Dialog", "English.txt");
                if (!File.Exists(file)) continue;
                string key = null;
                foreach (string raw in File.ReadAllLines(file)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    int equals = line.IndexOf('=');
                    if (equals > 0 && !line[..equals].Contains('{')) Language.Dialog[key = line[..equals].Trim()] = line[(equals + 1)..].Trim();
                    else if (key != null) Language.Dialog[key] += "{break}" + line;
                }
            }
        }

        public static string Get(string key) => Language.Dialog.TryGetValue(key, out string text) ? text : "[" + key + "]";

        /// <summary>The text without its {commands}.</summary>
        public static string Clean(string key) => Regex.Replace(Get(key), @"\{[^}]*\}", "");
    }

    public class PixelFont(string face) {
        public readonly string Face = face;

        /// <summary>
        /// The justify and scale arguments are ignored in this stub, and the recorded rectangle
        /// holds only the position and the base size; the game's PixelFont lays the text out using
        /// them.
        /// </summary>
        public void Draw(float baseSize, string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) {
            GraphicsDevice device = Engine.Instance.GraphicsDevice;
            device.Calls.Add(new GraphicsCall("text", null, color, Destination: new RectangleF(position.X, position.Y, 0f, baseSize))
                { Text = text, Font = Face });
        }
    }

    public static class Fonts {
        public static readonly Dictionary<string, PixelFont> loadedFonts = new();
        public static PixelFont Load(string face) => loadedFonts[face] = new PixelFont(face);
        public static PixelFont Get(string face) => loadedFonts.GetValueOrDefault(face);
    }

    public static class ActiveFont {
        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) =>
            Fonts.Get(Dialog.Language.FontFace).Draw(Dialog.Language.FontFaceSize, text, position, justify, scale, color);
    }

    public class FancyText {
        public enum Anchors { Top, Middle, Bottom }

        public class Node { }

        public class Char : Node {
            public int Character;
        }

        public class Anchor : Node {
            public Anchors Position;
        }

        public class Portrait : Node {
            public int Side;
        }

        public class NewLine : Node { }
        public class NewPage : Node { }

        /// <summary>Runs the textbox's event of its index; a trigger with no event (index -1) runs nothing.</summary>
        public class Trigger : Node {
            public int Index = -1;
            public bool Silent;
            public string Label;
        }

        public class Text {
            public List<Node> Nodes = new();
            public PixelFont Font;
            public float BaseSize;
            public int Count => Nodes.Count;
            public Node this[int index] => Nodes[index];

            /// <summary>Draws the characters of the nodes from start up to end.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Draw(Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start = 0, int end = int.MaxValue) {
                string chars = string.Concat(Nodes.Take(Math.Min(end, Nodes.Count)).Skip(start).Select(n => n switch {
                    Char c => ((char) c.Character).ToString(),
                    NewLine => "\n",
                    _ => ""
                }));
                Font.Draw(BaseSize, chars, position, justify, scale, Color.White * alpha);
            }
        }

        public Text group = new();
        private readonly string text;
        private readonly Language language;
        private string command;

        private FancyText(string text, Language language) {
            this.text = text;
            this.language = language ?? Dialog.Language;
        }

        /// <summary>
        /// The maxLineWidth, linesPerPage, startFade and defaultColor arguments are ignored in this
        /// stub, so no line wrapping or page splitting is done; the game's FancyText.Parse inserts
        /// those breaks itself.
        /// </summary>
        public static Text Parse(string text, int maxLineWidth, int linesPerPage, float startFade = 1f, Color? defaultColor = null, Language language = null) =>
            new FancyText(text, language).Parse();

        /// <summary>
        /// Turns the text into nodes: characters, line and page breaks, anchors, {trigger N} and
        /// {silent_trigger N}; any other command with arguments is kept as a trigger with no event.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Text Parse() {
            group.Font = Fonts.Get(language.FontFace);
            group.BaseSize = language.FontFaceSize;
            string[] tokens = Regex.Split(text, @"(\{[^}]*\})");
            for (int i = 0; i < tokens.Length; i++) {
                string token = tokens[i];
                if (!token.StartsWith('{')) {
                    foreach (char c in token) group.Nodes.Add(new Char { Character = c });
                    continue;
                }
                command = token;
                string[] parts = token.Trim('{', '}').Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                string eventType = parts[0];
                List<string> args = parts.Skip(1).ToList();
                if (eventType == "n") {
                    group.Nodes.Add(new NewLine());
                    continue;
                }
                if (eventType == "break") {
                    group.Nodes.Add(new NewPage());
                    continue;
                }
                if (eventType == "anchor") {
                    group.Nodes.Add(new Anchor { Position = Enum.Parse<Anchors>(args.FirstOrDefault() ?? "bottom", true) });
                    continue;
                }
                if (eventType == "trigger" || eventType == "silent_trigger") goto Trigger;
                if (args.Count == 0) continue;
                int count = group.Nodes.Count;
                goto Unknown;
            Trigger:
                if (eventType == "trigger") group.Nodes.Add(new Trigger { Index = int.Parse(args[0]) });
                else if (eventType == "silent_trigger") group.Nodes.Add(new Trigger { Index = int.Parse(args[0]), Silent = true });
                continue;
            Unknown:
                // Kept as a trigger with no event, unless a hook has already made nodes of it.
                if (count == group.Nodes.Count) group.Nodes.Add(new Trigger { Label = command });
            }
            return group;
        }
    }

    [Tracked]
    public class Textbox : Entity {
        public Vector2 RenderOffset;
        public bool autoPressContinue;
        public bool Opened { get; private set; } = true;
        public float ease;
        public FancyText.Anchors anchor = FancyText.Anchors.Top;
        public float innerTextPadding = 40f;
        public FancyText.Portrait portrait;
        public float maxLineWidthNoPortrait = 1608f, maxLineWidth = 1352f;
        public int linesPerPage = 4;
        public float lineHeight = 64f;
        private readonly FancyText.Text text;
        private readonly Func<IEnumerator>[] events;
        private int index, start;

        public Textbox(string dialog, params Func<IEnumerator>[] events) {
            this.events = events;
            text = FancyText.Parse(Dialog.Get(dialog), (int) maxLineWidthNoPortrait, linesPerPage);
            Tag = Tags.HUD;
        }

        public static IEnumerator Say(string dialog, params Func<IEnumerator>[] events) {
            Textbox textbox = new(dialog, events);
            Engine.Scene.Add(textbox);
            while (textbox.Opened) yield return null;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            Add(new Coroutine(RunRoutine()));
        }

        public int PortraitSide(FancyText.Portrait portrait) => portrait.Side;

        private IEnumerator WaitForConfirm() {
            for (float auto = 0.5f; !Input.MenuConfirm.Pressed; auto -= Engine.DeltaTime) {
                if (autoPressContinue && auto <= 0f) break;
                yield return null;
            }
        }

        /// <summary>Opens, walks the nodes page by page, then closes on confirm (or by itself when autoPressContinue).</summary>
        private IEnumerator RunRoutine() {
            for (; ease < 1f; ease = Math.Min(1f, ease + Engine.DeltaTime * 4f)) yield return null;
            for (index = 0; index < text.Count; index++) {
                FancyText.Node node = text[index];
                if (node is FancyText.Anchor) anchor = ((FancyText.Anchor) node).Position;
                else if (node is FancyText.NewPage) {
                    yield return WaitForConfirm();
                    start = index + 1;
                } else if (node is FancyText.Trigger trigger && trigger.Index >= 0 && trigger.Index < events.Length) {
                    yield return events[trigger.Index]();
                } else if (node is FancyText.Char) {
                    yield return 0.01f;
                    // The end of a sentence holds a moment longer.
                    if (((FancyText.Char) node).Character is '.' or '!' or '?') yield return 0.2f;
                }
            }
            yield return WaitForConfirm();
            Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() {
            Opened = false;
            RemoveSelf();
        }

        /// <summary>The box at its anchor; the text at the box's corner, past the padding and any portrait on the left.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render() {
            float eased = Ease.CubeInOut(ease);
            Vector2 box = new Vector2(116f, anchor == FancyText.Anchors.Bottom ? 1080f - 272f - 116f : 116f) + RenderOffset;
            Vector2 padding = new(innerTextPadding, innerTextPadding);
            Vector2 side = portrait != null && PortraitSide(portrait) < 0 ? new Vector2(256f, 0f) : Vector2.Zero;
            Draw.Rect(box, 1688f, 272f * eased, Color.Black);
            Vector2 position = box + padding + side;
            text.Draw(position, Vector2.Zero, Vector2.One, eased, start, index + 1);
        }
    }
}
