// Stand-in for the Crestron SDK, used only to build and run the library off the control processor.
namespace Crestron.SimplSharp {
    /// <summary>Text handed to Simpl+ callbacks; null becomes empty text.</summary>
    public sealed class SimplSharpString {
        private readonly string _text;
        private SimplSharpString(string text) { _text = text ?? string.Empty; }
        public static implicit operator SimplSharpString(string text) => new SimplSharpString(text);
        public override string ToString() => _text;
    }
}
