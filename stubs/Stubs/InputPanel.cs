// Stand-in for Windows Mobile's soft keyboard (Microsoft.WindowsCE.Forms.InputPanel). There is no
// soft keyboard here: Enabled is only remembered and raises EnabledChanged, and the panel takes
// no room (empty Bounds).
using System;
using System.ComponentModel;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel : Component
    {
        private bool _enabled;

        public event EventHandler EnabledChanged;

        public InputPanel(IContainer container)
        {
            container.Add(this);
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    if (EnabledChanged != null)
                    {
                        EnabledChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        public Rectangle Bounds
        {
            get { return Rectangle.Empty; }
        }
    }
}
