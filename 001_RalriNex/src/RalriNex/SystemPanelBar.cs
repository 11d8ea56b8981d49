/*
 * Base bar control for the panel bars. It supplies shared size constants, a title label and text
 * block for subclasses to fill, and a focus flag whose setter changes the cursor and calls the
 * overridable FocusChanged hook. The other lifecycle hooks are empty virtual methods.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

using System.Windows.Media.Animation;

using Microsoft.Win32;

using RalriNex;
using System.Security.Principal;

namespace RalriNex
{
    public class SystemPanelBar : UserControl
    {
		protected static readonly double BAR_WIDTH = 803;
		protected static readonly double BAR_HEIGHT = 172;
        protected static readonly double SLIDE_BUTTON_WIDTH = 98;
        protected static readonly double SLIDE_BUTTON_HEIGHT = 73;

        #region Variable
        public Label BarTitleLabel;
        public TextBlock BarTitleTextBlock;

        /// <summary>
        /// Starts true, so a new bar counts as focused until BarFocus is set to false.
        /// </summary>
        private bool IsFocus = true;
		public String SystemPanelBarName = null;            //SystemPanelBar name
        public int Error_num = 0;
		private ScaleTransform Transform; 
        #endregion
		
        public ScaleTransform ScaleTrans
        {
            get { return Transform; }
            set { Transform = value; }
        }

        #region Property
        public bool BarFocus
        {
            get
            {
                return IsFocus;
            }
            set
            {
                // Only a real change updates the cursor and calls FocusChanged; setting the same
                // value does nothing. An unfocused bar shows a hand cursor.
                if (IsFocus != value)
                {
                    IsFocus = value;
                    if (IsFocus)
                    {
                        this.Cursor = Cursors.Arrow;
                    }
                    else
                    {
                        this.Cursor = Cursors.Hand;
                    }
                    FocusChanged();
                }
            }
        }
		
        #endregion

        #region Constructor
        public SystemPanelBar()
        {

        }

        #endregion


        #region Event Handler
        public virtual void FocusChanged()
        {
        }

        public virtual void OnQuit()
        {
        }

		public virtual void OnUpdate()
        {
        }
		
        public virtual void OnTestDll()
        {
        }
        #endregion

        public void Writefile(String s)
        {
        }
    }
}
