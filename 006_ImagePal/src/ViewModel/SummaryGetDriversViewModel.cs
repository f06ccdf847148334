/*
 * Writes the driver pack report, titled from CREATE_DRIVER_PACK, as one product card. Its table
 * has product-name and OS-version columns, with rows from the driver view model's selected product
 * HTML. SetDisplayData shows or hides the tab and always collapses its content.
 */
using System.Windows;
using HPIAResources;
using ImageInfo;

namespace ImagePal.ViewModel
{
    public class SummaryGetDriversViewModel : SummaryBaseViewModel
    { 
        #region Reports Save
        /// <summary>
        /// Used to save the results, implemented on each viewmodel
        /// </summary>
        /// <param name="s"></param>
        public override void SaveResults(ResultsHTML s, string targetConfig, string baseConfig)
        {
            // Reaches the driver view model through a property on a newly created ViewModelLocator
            // instance rather than a static member.
            ViewModelLocator viewModelLocator = new ViewModelLocator();
            WfGetDriversViewModel context = viewModelLocator.WfGetDriversViewModel;
            s.BeginHTML(Strings.CREATE_DRIVER_PACK);
            s.StartCard(Strings.LIST_HDR_PRODUCT);
            s.StartTable(new string[]
            {
                Strings.HP_PRODUCT_NAME_LABEL,
                Strings.OS_VERSION
            });
            s.WriteLine(context.GetSelectedProductInfoHTML());
            s.EndTable();
            s.EndCard();
        }
        #endregion

        #region setDisplayData 

        /// <summary>
        /// Show or hide data
        /// </summary>
        public override void SetDisplayData(bool showData = true)
        {
            base.UiVisibility = showData ? Visibility.Visible : Visibility.Collapsed;
            base.ContentVisibility = Visibility.Collapsed;
        }

        #endregion
    }
}
