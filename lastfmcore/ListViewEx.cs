/*
 * Draws an owner-drawn list whose rows show an optional icon beside one or more text lines.
 * Initialize measures the font to fix ItemHeight and creates the off-screen bitmap and fonts.
 * OnPaint draws each visible row into that bitmap and copies it to the screen in one step.
 * Initialize must therefore run before the first paint, and after LinesPerItem and AddToItemHeight
 * are set.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.WindowsCE.Forms;
using System.Collections;
using System.Collections.Generic;

namespace lastfmcore
{
	public class ListViewEx : OwnerDrawnList
	{
		CustomDrawEvent m_CustomDraw;
		/// <summary>
		/// Subscribers run during painting, once for each visible row that has an icon, after that
		/// icon is drawn. Add and remove lock on the control.
		/// </summary>
		public event CustomDrawEvent OnCustomDraw
		{
			add
			{
				lock (this)
				{
					m_CustomDraw += value;
				}
			}
			remove
			{
				lock (this)
				{
					m_CustomDraw -= value;
				}
			}
		}

		public enum ImageAlign
		{
			iaLeft=0,
			iaRight=1
		}

		public bool ShowSelection
		{
			get
			{
				return m_bShowSelection;
			}

			set
			{
				m_bShowSelection = value;
			}
		}

		bool m_bUseAlternateSelection;
		public bool UseAlternateSelection
		{
			get
			{
				return m_bUseAlternateSelection;
			}

			set
			{
				m_bUseAlternateSelection = value;
			}
		}
		ImageList m_Icons;
		public ImageList LargeIcons
		{
			get
			{
				return m_Icons;
			}

			// Copies every image into Images, which rows index by ImageIndex, and takes the icon
			// size from the list. Setting ResizeIconTo afterwards overrides that size.
			set
			{
				Images.Clear();
				foreach (Image i in value.Images)
				{
					Images.Add(i);
				}
				this.m_IconSize.Width = value.ImageSize.Width;
				this.m_IconSize.Height = value.ImageSize.Height;
				m_Icons = value;
			}
		}

		IList<Image> Images = new List<Image>();

		Size m_IconSize = new Size(48, 48);
		public Size ResizeIconTo
		{
			get
			{
				return m_IconSize;
			}

			set
			{
				m_IconSize = value;
			}
		}

		bool m_bDisplaySeparator;
		public bool DisplaySeparator
		{
			get
			{
				return m_bDisplaySeparator;
			}

			set
			{
				m_bDisplaySeparator = value;
			}
		}

		int m_iLinesPerItem = 2;
		public int LinesPerItem
		{
			get
			{
				return m_iLinesPerItem;
			}

			set
			{
				m_iLinesPerItem = value;
			}
		}

		int m_iImageMargin = 2;
		public int ImageMargin
		{
			get
			{
				return m_iImageMargin;
			}
			// The stored value is doubled on VGA screens and the getter returns the doubled value.
			// On VGA, ImageMargin = 2 stores 4, and ImageMargin = ImageMargin then stores 8.
			// TextMargin and AddToItemHeight work the same way.
			set
			{
				m_iImageMargin = value;
				if (CTools.IsVGA())
				{
					m_iImageMargin *= 2;
				}
			}
		}

		int m_iTextMargin = 2;
		public int TextMargin
		{
			get
			{
				return m_iTextMargin;
			}
			set
			{
				m_iTextMargin = value;
				if (CTools.IsVGA())
				{
					m_iTextMargin *= 2;
				}
			}
		}

		int m_iAddToHeight = 0;
		public int AddToItemHeight
		{
			get
			{
				return m_iAddToHeight;
			}
			set
			{
				m_iAddToHeight = value;
				if (CTools.IsVGA())
				{
					m_iAddToHeight *= 2;
				}
			}
		}

		Color m_TransColor = Color.Red;
		public Color TransparentColor
		{
			get
			{
				return m_TransColor;
			}
			set
			{
				m_TransColor = value;
			}
		}

		ImageAlign m_ImageAlign;
		public ListViewEx.ImageAlign AlignImage
		{
			get
			{
				return m_ImageAlign;
			}
			set
			{
				m_ImageAlign = value;
			}
		}

		public ListViewEx()
			: base()
		{
		}

		public void Initialize()
		{
			Graphics g = this.CreateGraphics();
			Font f = new Font(this.Font.Name, this.Font.Size, this.Font.Style);

			// Line height is the height of "A" plus 10%. A 20-pixel measure gives 22, and with two
			// lines and no extra height, ItemHeight is 22*2+4 = 48.
			m_iFontHeight = (int)(g.MeasureString("A", f).Height * 1.1);
			this.ItemHeight = m_iFontHeight * m_iLinesPerItem + 4 + m_iAddToHeight;

			g.Dispose();
			f.Dispose();

			// The buffer is sized to the control as it stands when Initialize runs.
			bOffScreen = new Bitmap(this.Width, this.Height);
			gOffScreen = Graphics.FromImage(bOffScreen);
			
			this.BoldFont = new Font(this.Font.Name, this.Font.Size, FontStyle.Bold);
			this.SmallFont = new Font(this.Font.Name, this.Font.Size, this.Font.Style);
		}

		~ListViewEx()
		{
			Dispose(false);
		}

		/// <summary>
		/// Releases icons, buffer and fonts whether called from Dispose or the finalizer, then
		/// hands off to the base class.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (m_Icons != null)
			{
				foreach (Image i in m_Icons.Images)
				{
					i.Dispose();
				}
				m_Icons.Dispose();
				m_Icons = null;
			}
			if (Images != null)
			{
				foreach (Image i in Images)
				{
					if (i != null)
					{
						i.Dispose();
					}
				}
				Images.Clear();
				Images = null;
			}
			if (bOffScreen != null)
			{
				bOffScreen.Dispose();
				bOffScreen = null;
			}
			if (gOffScreen != null)
			{
				gOffScreen.Dispose();
				gOffScreen = null;
			}
			if (BoldFont != null) BoldFont.Dispose();
			if (SmallFont != null) SmallFont.Dispose();
			base.Dispose(disposing);
			if (disposing)
				GC.SuppressFinalize(this);
		}

		bool m_bShowSelection = true;

		private Bitmap bOffScreen;
		private Graphics gOffScreen;

		private int m_iTextXPosition = -1;
		private int m_iFontHeight = -1;
		private Font SmallFont, BoldFont;

		protected override void OnPaint(PaintEventArgs e)
		{
			try
			{
				using (SolidBrush BackBrush = new SolidBrush(this.BackColor))
					gOffScreen.FillRectangle(BackBrush, new Rectangle(0, 0, this.Width, this.Height));

				Color TextColor;
				int iY_pos = 0;
				ListViewItem lvItem = null;
				// Rows run from the scroll position for DrawCount slots. Slots past the last item
				// draw nothing and do not advance iY_pos.
				for (int i = this.VScrollBar.Value; i < this.VScrollBar.Value + this.DrawCount; i++)
				{
					if (i < this.Items.Count)
					{
						lvItem = this.Items[i];

						// Text starts right of the icon. ResizeIconTo is in non-VGA pixels and is
						// doubled on VGA, so a 48-pixel icon puts the text at 53, or 101 on VGA.
						if (!CTools.IsVGA())
						{
							m_iTextXPosition = ResizeIconTo.Width + 5;
						}
						else
						{
							m_iTextXPosition = ResizeIconTo.Width * 2 + 5;
						}

						// With right-aligned icons the text ends 5 pixels left of the icon. On a
						// 240-wide control with 48-pixel icons, X is 187 minus the measured text
						// width.
						if (this.m_ImageAlign == ImageAlign.iaRight)
						{
							if (!CTools.IsVGA())
							{
								m_iTextXPosition = Width - ResizeIconTo.Width - 5;
							}
							else
							{
								m_iTextXPosition = Width - (ResizeIconTo.Width * 2) - 5;
							}
							m_iTextXPosition -= WidthOfString(lvItem.Text);
						}
						// Normal selection fills the row with the highlight color, stopping short
						// of the scroll bar when it is visible. It then picks a text color to suit
						// that background.
						if (i == SelectedIndex && m_bShowSelection && !m_bUseAlternateSelection)
						{
							using (SolidBrush HighlightBrush = new SolidBrush(SystemColors.Highlight))
								gOffScreen.FillRectangle(HighlightBrush, 0, iY_pos, this.ClientSize.Width - (this.VScrollBar.Visible ? this.VScrollBar.Width : 2), this.ItemHeight);
							TextColor = CalcTextColor(SystemColors.Highlight);
						}
						else
						{
							TextColor = this.ForeColor;
						}
						// The separator goes under each row except the last visible slot.
						if (m_bDisplaySeparator && i != VScrollBar.Value + DrawCount - 1)
						{
							using (Pen SeparatorPen = new Pen(Color.Gray))
								gOffScreen.DrawLine(SeparatorPen, 1, iY_pos + this.ItemHeight, this.ClientSize.Width - (this.VScrollBar.Visible ? this.VScrollBar.Width : 2), iY_pos + this.ItemHeight);
						}
						// Alternate selection marks the selected row with the bold font instead of
						// a fill.
						if (m_bUseAlternateSelection && m_bShowSelection && i == SelectedIndex)
						{
							using (SolidBrush TextBrush = new SolidBrush(TextColor))
								gOffScreen.DrawString(lvItem.Text, BoldFont, TextBrush, m_iTextXPosition, iY_pos + m_iTextMargin);
						}
						else
						{
							using (SolidBrush TextBrush = new SolidBrush(TextColor))
								gOffScreen.DrawString(lvItem.Text, SmallFont, TextBrush, m_iTextXPosition, iY_pos + m_iTextMargin);
						}
						// Lines after the first come from SubItems[1] up to SubItems[LinesPerItem
						// - 1], each one font height lower.
						for (int j = 1; j <= m_iLinesPerItem - 1; j++)
						{
							using (SolidBrush TextBrush = new SolidBrush(TextColor))
								gOffScreen.DrawString(lvItem.SubItems[j].Text, SmallFont, TextBrush, m_iTextXPosition, iY_pos + (m_iFontHeight * j) + m_iTextMargin);
						}
						if (lvItem.ImageIndex > -1)
						{
							ImageAttributes Attributes = new ImageAttributes();
							// Icon pixels of TransparentColor are left undrawn.
							Attributes.SetColorKey(this.TransparentColor, this.TransparentColor);
							int iWidth = this.m_IconSize.Width;
							int iHeight = this.m_IconSize.Height;
							if (CTools.IsVGA())
							{
								iWidth *= 2;
								iHeight *= 2;
							}
							int iX = 0;
							if (this.m_ImageAlign == ImageAlign.iaRight)
							{
								iX = Width - iWidth - 4;
							}
							// The whole source image is scaled into the icon rectangle, shifted
							// down by ImageMargin. Right-aligned icons sit 4 pixels from the right
							// edge.
							gOffScreen.DrawImage(this.Images[lvItem.ImageIndex],
								new Rectangle(iX,
								iY_pos + m_iImageMargin, iWidth, iHeight),
								0, 0, this.Images[lvItem.ImageIndex].Width,
								this.Images[lvItem.ImageIndex].Height,
								GraphicsUnit.Pixel,
								Attributes);
							Attributes.Dispose();
							

							if (m_CustomDraw != null)
							{
								m_CustomDraw(this, lvItem, gOffScreen, iY_pos, i + 1);
							}

						}
						iY_pos += this.ItemHeight;
					}
				}
				// Copying the finished bitmap in one call keeps partly drawn rows off the screen.
				e.Graphics.DrawImage(bOffScreen, 0, 0);
			}
			catch (Exception ex)
			{
				// Any failure, such as painting before Initialize or a row with too few sub-items,
				// is logged, and the frame is not copied to the screen.
				CLogFile.Add(new CLogFileEntry("Problem drawing listview. E: " + ex.Message, EEventType.Error, EVerbosity.Verbose, ex));
				GC.WaitForPendingFinalizers();
			}
			finally
			{
				GC.WaitForPendingFinalizers();
			}
		}
		/// <summary>
		/// Returns the width of s in the small font plus 10%, measured on the off-screen buffer, so
		/// it also needs Initialize first.
		/// </summary>
		private int WidthOfString(string s)
		{
			int iRetWidth = (int)(gOffScreen.MeasureString(s, this.SmallFont).Width * 1.1);
			return iRetWidth;
		}

		/// <summary>
		/// Left empty because OnPaint fills the whole area itself; skipping the erase avoids
		/// painting the area twice.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}
	}
}
