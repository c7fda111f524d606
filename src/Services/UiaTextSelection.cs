/*
 * Carries selected text with its source window handle, a restore flag and an internal range
 * object. HasText is false for null, empty or whitespace-only text.
 */
using System;

namespace Quavimex.Services
{
    public sealed class UiaTextSelection
    {
        public string Text { get; init; }
        public IntPtr TargetWindow { get; init; }
        public bool CanRestore { get; init; }

        internal object? Range { get; init; }

        public bool HasText => !string.IsNullOrWhiteSpace(Text);
    }
}
