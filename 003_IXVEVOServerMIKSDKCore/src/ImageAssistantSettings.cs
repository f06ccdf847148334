using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.Server.MIK.SDKCore
{
    // The image-assistant task sequence settings, stored as JSON in the package's ISVString.
    public class ImageAssistantSettings
    {
        public AutomatedDriverManagementSetting AutomatedDriverManagement { get; set; }
        public BaselineDriverManagementSetting BaselineDriverManagement { get; set; }
        public UserAccountSettings UserAccount { get; set; }
    }

    /// <summary>The machines set to a standard configuration, each with its chosen softpaqs.</summary>
    public class BaselineDriverManagementSetting
    {
        public List<MachineDetails> SelectedMachines { get; set; } = new List<MachineDetails>();
    }

    public class MachineDetails
    {
        /// <summary>The baseboard product ID the machine's step is conditioned on.</summary>
        public string MachineID { get; set; }
        public string MachineName { get; set; }
        public List<string> SelectedSoftPaqs { get; set; } = new List<string>();
    }

    public class UserAccountSettings
    {
        public string UserName { get; set; }
        // Kept out of the stored JSON: only the task sequence steps carry the password.
        [JsonIgnore]
        public string UserPassword { get; set; }
    }
}
