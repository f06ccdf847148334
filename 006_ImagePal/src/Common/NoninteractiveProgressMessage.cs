/*
 * Progress message with optional title, detail text and step value; when no step is passed, Step
 * takes GO_TO_MAX_VALUE, which is zero.
 */
namespace ImagePal.Common
{
    public class NoninteractiveProgressMessage
    {
        public const double GO_TO_MAX_VALUE = 0;
        public string MessageTitle;
        public string MessageDetail;
        public double Step;
        public NoninteractiveProgressMessage(string message, double step = GO_TO_MAX_VALUE, string title = null)
        {
            MessageTitle = title;
            MessageDetail = message;
            Step = step;
        }
    }
}
