/*
 * WPF user control; its layout lives in the XAML that InitializeComponent loads.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace IxleTo
{
    public partial class LorsaliaLogoOnly : UserControl
    {
        public LorsaliaLogoOnly()
        {
            InitializeComponent();
        }
    }
}
