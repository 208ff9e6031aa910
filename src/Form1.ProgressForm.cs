using System.Threading;
using System.Windows.Forms;

namespace WinRansomProtect
{
    public partial class Form1
    {
        public partial class ProgressForm
        {
            private Label lblTitle;
            private Label lblStatus;
            private Label lblProgress;
            private Panel progressBarPanel;
            private Panel progressBarFill;
            private Button btnCancel;
            private System.Windows.Forms.Timer _marqueeTimer;
            private CancellationTokenSource _cts;
            private bool _isCancelled;
            private bool _isExactMode;
            private bool _allowClose;
            private int _progressValue;
            private int _progressMax = 100;

            public ProgressForm(string title, string description, CancellationTokenSource cts = null)
            {
                _cts = cts ?? new CancellationTokenSource();
                InitializeComponents(title, description);
            }
        }
    }
}
