using System.Drawing;
using System.Drawing.Drawing2D;

namespace TrendEditor
{
    /// <summary>
    /// How a line joins two neighbouring points.
    /// </summary>
    public enum StepType
    {
        NonStep,
        ForwardStep,
        RearwardStep
    }

    /// <summary>
    /// Default values of the chart classes.
    /// </summary>
    public class Def
    {
        public class Lin
        {
            public const float Width = 1.0F;
            public const DashStyle Style = DashStyle.Solid;
            public const bool IsVisible = true;
            public static readonly Color Color = Color.Red;
            public const StepType StepType = global::TrendEditor.StepType.NonStep;
        }

        public class Ax
        {
            /// <summary>
            /// The number of major steps an axis aims at when it picks its step size.
            /// </summary>
            public const double TargetSteps = 7.0;
        }

        public class Pane
        {
            /// <summary>
            /// How close, in X axis units (minutes), a click must be to the cursor to grab it.
            /// </summary>
            public const double CursorCaptureGrace = 0.5;
        }
    }
}
