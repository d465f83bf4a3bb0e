using System;
using System.Windows;
using System.Windows.Media;

namespace PriveVel
{
    /// <summary>Małe okno: to samo sterowanie w kompaktowej formie.</summary>
    public partial class MiniWindow : Window
    {
        public event Action ToggleRequested, RestoreRequested, CloseRequested;

        public MiniWindow()
        {
            InitializeComponent();
        }

        public void SetProfile(Profile p) { throw new NotImplementedException(); }
        public void UpdateState(Snapshot s, bool enabled, Brush dot, string text, string character) { throw new NotImplementedException(); }
        public void SaveNow() { throw new NotImplementedException(); }
    }
}
