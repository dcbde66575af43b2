/*
 * In-memory ISettings with fixed defaults and no persistence; its device and Luna methods have
 * empty bodies. Only ManualWiFiOptionInHome raises PropertyChanged from its setter.
 * ResetToSuggested rewrites some values on a background task and then announces all eight
 * properties.
 */
using System.Threading.Tasks;
using UI.Interfaces;

namespace UI.Logic
{
    public class SettingsMock : ISettings
    {
        #region ISettings
        public bool Boarded { get; set; } = true;
        public bool CheckDepsEveryLaunch { get; set; } = true;
        /// <summary>
        /// Backing field that lets the setter raise PropertyChanged; it starts false, while every
        /// other flag starts true.
        /// </summary>
        private bool manualWiFi = false;
        public bool ManualWiFiOptionInHome
        {
            get => manualWiFi;
            set
            {
                manualWiFi = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ManualWiFiOptionInHome)));
            }
        }
        public bool CloseToSysTray { get; set; } = true;
        public bool ShowWelcomeScreen { get; set; } = true;
        public bool RetinaModeEnabled { get; set; } = true;
        public bool GPUDiffEnabled { get; set; } = true;
        public bool? HIDEnabled { get; set; } = true;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public void RevokeAccessToKnownDevices() { }

        public Task ResetToSuggested(bool? retinaModeAvailability)
        {
            // The work runs on a thread-pool thread, so PropertyChanged handlers run there rather
            // than on the caller's thread.
            return Task.Run(() =>
            {
                // Going through the property setter raises this change here and again below, so
                // listeners see it twice.
                ManualWiFiOptionInHome = false;
                CloseToSysTray = true;
                // A null availability falls back to true; passing false gives RetinaModeEnabled =
                // false.
                RetinaModeEnabled = retinaModeAvailability ?? true;
                GPUDiffEnabled = true;

                // Boarded, CheckDepsEveryLaunch, ShowWelcomeScreen and HIDEnabled keep their
                // values but are still announced.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Boarded)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CheckDepsEveryLaunch)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ManualWiFiOptionInHome)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CloseToSysTray)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ShowWelcomeScreen)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(GPUDiffEnabled)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HIDEnabled)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RetinaModeEnabled)));
            });
        }

        public void LunaSetRetinaEnabled(bool enabled) { }

        public void ResetLunaRetinaSettings() { }
        #endregion
        #region ctor
        public SettingsMock()
        {

        }
        #endregion
    }
}
