using System.Windows;
using System.Windows.Controls;

namespace ImagePal
{
    /// <summary>
    /// Button that carries the index of a workflow step
    /// </summary>
    public class HpStepButton : Button
    {
        public static DependencyProperty StepButtonIndexProperty =
            DependencyProperty.Register("StepButtonIndex", typeof(string), typeof(HpStepButton));

        public string StepButtonIndex
        {
            get { return (string)GetValue(StepButtonIndexProperty); }
            set { SetValue(StepButtonIndexProperty, value); }
        }
    }
}
