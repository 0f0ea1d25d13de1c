using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarvoNia
{
	/// <summary>
	/// A panel whose background is a gradient from BackColor at the top to SecondColor at the bottom.
	/// </summary>
	public class BlendPanel : Panel
	{
		#region Private Variables
		private Color m_SecondColor = SystemColors.Control;
		#endregion

		public BlendPanel()
		{
			this.ResizeRedraw = true;
		}

		/// <summary>
		/// The colour that the gradient ends with.
		/// </summary>
		public Color SecondColor
		{
			get { return m_SecondColor; }
			set
			{
				m_SecondColor = value;
				this.Invalidate();
			}
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			if (this.ClientRectangle.Width > 0 && this.ClientRectangle.Height > 0)
			{
				using (LinearGradientBrush brush = new LinearGradientBrush(this.ClientRectangle, this.BackColor, m_SecondColor, LinearGradientMode.Vertical))
				{
					e.Graphics.FillRectangle(brush, this.ClientRectangle);
				}
			}
		}
	}
}
