/*
 * Picks a start location and an animation direction for a notification window from the taskbar's
 * edge. The edge is read through a TaskBar object that is created in the constructor and disposed
 * along with this one. GetStartUpCoordinate maps each edge to a direction pointing away from the
 * taskbar, and to one of four helpers that build a point from the taskbar rectangle.
 */
using System;
using System.Drawing;


namespace WebClientEngine.UI
{
    public class NotifyWndPosition : IDisposable
    {
        protected TaskBar _taskBar = null;
        public NotifyWndPosition()
        {
            _taskBar = new TaskBar();
        }

        ~NotifyWndPosition()
        {
            Dispose();
        }

        public void Dispose()
        {
            _taskBar.Dispose();
        }

        public class Position
        {
            public Point Location;
            public FormAnimator.AnimationDirection AnimationDirection = FormAnimator.AnimationDirection.Down;
        }

        public Position GetStartUpCoordinate()
        {
            var appBar = _taskBar.Data;
            Position position = new Position();
           
            // An edge value outside these four cases leaves Location at (0,0) and the direction at
            // its Down default.
            switch (appBar.uEdge)
            {
                case TaskBar.ABEdge.ABE_BOTTOM:
                    position.AnimationDirection = FormAnimator.AnimationDirection.Up;
                    position.Location = GetBottomCoordinate(appBar);
                    break;
                case TaskBar.ABEdge.ABE_TOP:
                    position.AnimationDirection = FormAnimator.AnimationDirection.Down;
                    position.Location = GetTopCoordinate(appBar);
                    break;
                case TaskBar.ABEdge.ABE_LEFT:
                    position.AnimationDirection = FormAnimator.AnimationDirection.Right;
                   position.Location = GetLeftCoordinate(appBar);
                    break;
                case TaskBar.ABEdge.ABE_RIGHT:
                    position.AnimationDirection = FormAnimator.AnimationDirection.Left;
                    position.Location = GetRightCoordinate(appBar);
                    break;
            }

            return position;
        }

        /// <summary>
        /// X comes from rc.bottom, and Y reduces to rc.left because right - (right - left) = left.
        /// For left 1880, right 1920 and bottom 1080, the point is (1080, 1880).
        /// </summary>
        private Point GetRightCoordinate(TaskBar.APPBARDATA bardata)
        {
            return new Point { X = bardata.rc.bottom, Y = bardata.rc.right - (bardata.rc.right - bardata.rc.left) };
        }

        /// <summary>
        /// X is taken from rc.bottom and Y from rc.right, the same mapping GetTopCoordinate uses.
        /// </summary>
        private Point GetLeftCoordinate(TaskBar.APPBARDATA bardata)
        {
            return new Point { X = bardata.rc.bottom, Y = bardata.rc.right };
        }

        /// <summary>
        /// X is taken from rc.top and Y from rc.right. For a taskbar with top 1040 and right 1920,
        /// the point is (1040, 1920).
        /// </summary>
        private Point GetBottomCoordinate(TaskBar.APPBARDATA bardata)
        {
            return new Point { X = bardata.rc.top, Y = bardata.rc.right };
        }

        private Point GetTopCoordinate(TaskBar.APPBARDATA bardata)
        {
            return new Point { X = bardata.rc.bottom, Y = bardata.rc.right };
        }
    }
}
