/*
 * Takes a snapshot of a TextBox's text, caret index and selection when constructed; the values are
 * read-only afterwards, so the snapshot stays fixed while the box changes.
 */
using System;
using System.Windows.Controls;

namespace Telmetra.UI.Toolkit
{
    internal class CachedTextInfo : ICloneable
    {
        private CachedTextInfo(string text, int caretIndex, int selectionStart, int selectionLength)
        {
            Text = text;
            CaretIndex = caretIndex;
            SelectionStart = selectionStart;
            SelectionLength = selectionLength;
        }

        public CachedTextInfo(TextBox textBox) : 
            this(textBox.Text, textBox.CaretIndex, textBox.SelectionStart, textBox.SelectionLength)
        {
        }
        
        public string Text { get; private set; }
        public int CaretIndex { get; private set; }
        public int SelectionStart { get; private set; }
        public int SelectionLength { get; private set; }



        public object Clone()
        {
            // Strings are immutable, so sharing the same Text instance still leaves the two
            // snapshots independent.
            return new CachedTextInfo(Text, CaretIndex, SelectionStart, SelectionLength);
        }
    }
}
