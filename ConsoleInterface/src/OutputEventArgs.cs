/*
 * Carries one colored text message to output handlers; both values are fixed at construction, and
 * a null message is rejected.
 */
using System.Drawing;

namespace ConsoleInterface
{
	public delegate void OutputHandlerDelegate(object sender, OutputEventArgs e);

	public class OutputEventArgs : System.EventArgs
	{
		private string m_Message;
		private Color m_TxtColor;

		public string Message
		{
			get { return m_Message; }
		}

		public Color TextColor
		{
			get { return m_TxtColor; }
		}

		public OutputEventArgs(Color TxtColor, string Msg)
		{
			if (Msg == null)
				throw new System.ArgumentNullException("Msg");

			m_Message = Msg;
			m_TxtColor = TxtColor;
		}
	}
}
