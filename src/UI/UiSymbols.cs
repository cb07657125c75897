/*
 * Collects the glyphs and short text marks used as button and label symbols, so every control
 * draws the same symbol for the same action from one place.
 */
namespace RhinoLaserGRBL.UI
{
    internal static class UiSymbols
    {
        public const string Play = "▶";
        public const string Pause = "Ⅱ";
        public const string Stop = "■";
        public const string Frame = "⌗";
        public const string Left = "←";
        public const string Right = "→";
        public const string Up = "↑";
        public const string Down = "↓";
        public const string Home = "⌂";
        public const string Target = "◎";
        public const string Workspace = "▦";
        public const string Settings = "⚙";
        public const string Unlock = "◫";
        public const string LaserOff = "○";
        public const string EStop = "!";
        public const string Refresh = "↻";
        public const string Analyze = "◈";
        /// <summary>
        /// This is the only symbol made of two characters; all the others are a single character.
        /// </summary>
        public const string Code = "<>";
        public const string Export = "⇩";
        public const string Connection = "⌁";
        public const string Trash = "×";
        public const string Check = "✓";
        public const string Cart = "$";
        public const string Mail = "@";
        public const string Info = "i";
    }
}
