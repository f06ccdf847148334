/*
 * Shows the progress of a long, non-interactive operation as a title, a detail line and a
 * percentage bar. Outside design mode it subscribes to NoninteractiveProgressMessage through the
 * default Messenger, and HandleProgressMessage then drives every change. A positive Step adds to
 * the bar. A zero or negative Step fills it.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using ImagePal.Common;

namespace ImagePal.ViewModel
{
    public class NoninteractiveProgressWindowViewModel : ViewModelBase
    {
        public NoninteractiveProgressWindowViewModel()
        {
            if (IsInDesignMode)
            {
                // Design-mode data
                ProgressBarValue = 50;
                MessageDetail = "Message detail";
                MessageTitle = "Please wait";
            }
            else
            {
                // actual startup data initialization
                ProgressBarValue = 0;
                // This registration happens only outside design mode. Without it the bar stays at
                // 0 and the texts stay empty.
                Messenger.Default.Register<NoninteractiveProgressMessage>(this, HandleProgressMessage);
            }

        }

        #region MessageTitle
        private string _messageTitle;


        /// <summary>
        /// Gets or sets the title of the progress message (generic).
        /// </summary>
        public string MessageTitle
        {
            get
            {
                return _messageTitle;

            }
            set
            {
                Set(() => MessageTitle, ref _messageTitle, value);
            }
        }
        #endregion

        #region MessageDetail
        private string _messageDetail;

        /// <summary>
        /// Gets or sets the details of the progress message (usually the name of the currently processed solution).
        /// </summary>
        public string MessageDetail
        {
            get
            {
                return _messageDetail;
            }
            set 
            { 
                Set(() => MessageDetail, ref _messageDetail, value); 
            }
        }
        #endregion

        #region ProgressBarValue
        private double _progressBarValue;
        public const double Maximum = 100.0;
        /// <summary>
        /// Keeps positive steps from pushing the bar to the end: an added step must leave the value
        /// below Maximum minus this gap, which is 95.
        /// </summary>
        private const double RESERVED_GAP = 5.0;

        /// <summary>
        /// Gets or sets the completion progress, from 0 (0%) to 100 (100%).
        /// </summary>
        public double ProgressBarValue
        {
            get
            {
                return _progressBarValue;
            }
            set
            {
                Set(() => ProgressBarValue, ref _progressBarValue, value);
            }
        }
        #endregion

        private void HandleProgressMessage(NoninteractiveProgressMessage obj)
        {
            // A null or empty title keeps the previous one. The detail is replaced on every
            // message, even with null.
            if (!string.IsNullOrEmpty(obj.MessageTitle))
            {
                MessageTitle = obj.MessageTitle;
            }

            MessageDetail = obj.MessageDetail;

            if (obj.Step > 0)
            {
                // Worked example: at 90, a step of 3 passes (3 < 100 - 90 - 5 = 5) and gives 93. A
                // step of 6 fails the same test and is dropped, not clipped.
                if (obj.Step < (Maximum - ProgressBarValue - RESERVED_GAP))
                {
                    ProgressBarValue += obj.Step;
                }
            }
            else
            {
                // If 0 or less, jump to 100%.
                ProgressBarValue = Maximum;
            }
        }
    }
}
