/*
 * Plays Win32 AnimateWindow effects when a WinForms form loads, shows, hides or closes. The
 * constructor hooks the form's Load, VisibleChanged and Closing events. Each handler ORs the
 * chosen method, a direction and an activate or hide flag into one flag word. Closing and hiding
 * take their direction from GetClosingDirection, which can mirror the opening direction. Forms
 * with an MDI parent get no show or hide animation, and skip load and close animation only when
 * the method is Blend.
 */
using System;


using System.ComponentModel;
using System.Windows.Forms;

using System.Runtime.InteropServices;

   
    namespace WebClientEngine.UI
{
	public sealed class FormAnimator {
		
		/// <summary>
		/// dwTime is the animation length in milliseconds, and dwFlags takes the method, direction
		/// and AW_ flags ORed together.
		/// </summary>
		[DllImport("user32")]
		private static extern bool AnimateWindow(IntPtr hWnd, int dwTime, int dwFlags);
		
		// These are the values that are used in the AnimateWindow API
		private const int AW_HIDE = 0x10000;
		private const int AW_ACTIVATE = 0x20000;
		
		private const int DEFAULT_DURATION = 250;
		
		
        /// <summary>
        /// The values are AnimateWindow method bits, so they OR straight into dwFlags. Roll is
        /// zero, so it adds no method bit.
        /// </summary>
        public enum AnimationMethod
        {
            Roll = 0,
            Centre = 0x10,
            Slide = 0x40000,
            Blend = 0x80000
        }

        // These flags attach a 'direction' to each of the animation methods
		[Flags]
		public enum AnimationDirection
		{
			Right = 0x00000001, // Vertical or Positive
			Left = 0x00000002,  // Horizontal or Negative
			Down = 0x00000004,
			Up = 0x00000008
		}
				
		// The form the animation methods are going to apply to
		private Form _form;
		
		private AnimationMethod _method;
		private AnimationDirection _direction;
		
		// The length of the animation
		private int _duration;

        public AnimationMethod Method
        {
            get { return this._method; }
            set { this._method = value; }
        }
        public AnimationDirection Direction
        {
            get { return this._direction; }
            set { this._direction = value; }
        }
        public int Duration
        {
            get { return this._duration; }
            set { this._duration = value; }
        }

        public Form Form
        {
            get { return this._form; }
        }


        /// <summary>
        /// When true, closing and hiding play toward the side opposite _direction. Otherwise
        /// GetClosingDirection yields only Up or Down.
        /// </summary>
        private bool _oppositedirection = false;
		
		
		/// <summary>
		/// The handlers are attached here and not detached anywhere in this class, so the form
		/// keeps this animator referenced. Method and direction start at zero, which is Roll with
		/// no direction bits, and the duration starts at 250 ms.
		/// </summary>
		public FormAnimator(Form form) {
			_form = form;

			// Assign events to the form that we need to do our animating
            _form.Load += new EventHandler(this.Form_Load);
			_form.VisibleChanged += new EventHandler(this.Form_VisibleChanged);
			_form.Closing += new CancelEventHandler(this.Form_Closing);

            _duration = DEFAULT_DURATION;
		}
		
		/// <summary>
		/// Each chained constructor runs the simpler one first, so the event hooks are attached
		/// once before method, duration, direction and the opposite flag are set.
		/// </summary>
		public FormAnimator(Form form, AnimationMethod method, int duration) : this(form) {
			_method = method;
			_duration = duration;
		}
		
		public FormAnimator(Form form, AnimationMethod method, AnimationDirection direction, int duration) : this(form, method, duration) {
			_direction = direction;
		}

        public FormAnimator(Form form, AnimationMethod method, AnimationDirection direction, int duration, bool oppositedirection)
            : this(form, method, direction, duration)
        {
            _oppositedirection = oppositedirection;
        }

        public FormAnimator(Form form, AnimationMethod method, int duration, bool oppositedirection)
            : this(form, method, duration)
        {
            _oppositedirection = oppositedirection;
        }
        #region EventHandlers
		
		
		/// <summary>
		/// Only Blend is skipped for MDI children; other methods still animate on load with an MDI
		/// parent.
		/// </summary>
		private void Form_Load(object sender, EventArgs e) {
            if (_form.MdiParent == null || _method != AnimationMethod.Blend)
            {
                AnimateWindow(_form.Handle, _duration, AW_ACTIVATE | (int)_method | (int)_direction);
            }
		}
		
		
		/// <summary>
		/// Showing uses the opening direction and hiding uses the closing one. For example, with
		/// Slide, direction Up and no opposite flag, showing passes Slide|AW_ACTIVATE|Up and hiding
		/// passes Slide|AW_HIDE|Down.
		/// </summary>
		private void Form_VisibleChanged(object sender, EventArgs e) {
            if (_form.MdiParent == null)
            {
                int animateFlags = (int)_method;

                if (_form.Visible)
                {
                    animateFlags = animateFlags | AW_ACTIVATE | (int)_direction;
                }
                else
                {
                    animateFlags = animateFlags | AW_HIDE | (int)GetClosingDirection();
                }

                AnimateWindow(_form.Handle, _duration, animateFlags);
            }
		}
		
		
		
		/// <summary>
		/// Animation runs only if the close has not been cancelled by the time this handler sees
		/// it. As on load, Blend is skipped for MDI children.
		/// </summary>
		private void Form_Closing(object sender, CancelEventArgs e) {
			// If the form isn't being closed -- like user clicked 'no' in the 'Save Document' dialog -- stop the animation from running
			if (!e.Cancel)
			{
                if (_form.MdiParent == null || _method != AnimationMethod.Blend)
                {
                    AnimateWindow(_form.Handle, _duration, AW_HIDE | (int)_method | (int)GetClosingDirection());
                }
			}
		}
		#endregion
		
		
		/// <summary>
		/// With the opposite flag, a single direction is mirrored: Down becomes Up, Right becomes
		/// Left, and so on. Combined flags such as Down|Right match no case and fall through to
		/// Down. Without the flag, only Down maps to Up, and every other value, including none,
		/// gives Down.
		/// </summary>
		private AnimationDirection GetClosingDirection()
		{
			if (_oppositedirection)
			{
				switch (_direction)
				{
					case AnimationDirection.Down:
						return AnimationDirection.Up;
					case AnimationDirection.Up:
						return AnimationDirection.Down;
					case AnimationDirection.Right:
						return AnimationDirection.Left;
					case AnimationDirection.Left:
						return AnimationDirection.Right;
				}
			}
			else
			{
				if (_direction == AnimationDirection.Down)
				{
					return AnimationDirection.Up;
				}
			}
			
			
			
			return AnimationDirection.Down;
		}
	}
}
