/*
 * Event data for auto-completing a masked text edit. The mask provider, the start position and
 * selection length being replaced, and the typed input are fixed at construction, while a handler
 * may fill in AutoCompleteText and AutoCompleteStartPosition. Being a CancelEventArgs, it also
 * lets the handler cancel the operation.
 */
using System.ComponentModel;

namespace Telmetra.UI.Toolkit
{
    public class AutoCompletingMaskEventArgs : CancelEventArgs
    {
        private MaskedTextProvider m_maskedTextProvider;
        private int m_startPosition;
        private int m_selectionLength;
        private string m_input;
        private int m_autoCompleteStartPosition;
        private string m_autoCompleteText;

        public AutoCompletingMaskEventArgs(MaskedTextProvider maskedTextProvider, int startPosition, int selectionLength, string input)
        {
            // A value of -1 means no auto-complete start has been set; it stays that way unless a
            // handler assigns one.
            m_autoCompleteStartPosition = -1;
            m_maskedTextProvider  = maskedTextProvider;
            m_startPosition       = startPosition;
            m_selectionLength     = selectionLength;
            m_input               = input;
        }

        public MaskedTextProvider MaskedTextProvider
        {
            get { return m_maskedTextProvider; }
        }

        public int StartPosition
        {
            get { return m_startPosition; }
        }

        public int SelectionLength
        {
            get { return m_selectionLength; }
        }

        public string Input
        {
            get { return m_input; }
        }

        public int AutoCompleteStartPosition
        {
            get { return m_autoCompleteStartPosition; }
            set { m_autoCompleteStartPosition = value; }
        }

        public string AutoCompleteText
        {
            get { return m_autoCompleteText; }
            set { m_autoCompleteText = value; }
        }
    }
}
