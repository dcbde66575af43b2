/*
 * Wraps the native settings stores behind bindable boolean properties and reset routines. UI flags
 * are read and written through a native UI settings manager owned by this object. Services and
 * Stargate values are read by bundle ID, while retina, GPU diff and HID writes go as tagged
 * settings through the server manager pointer taken from the Server. Native calls report a Result
 * that is only logged, so getters fall back to their initial value and resets carry on past
 * failures. The manager and the bundle ID string stay valid until Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using UI.Interfaces;
using UI.Logic;

namespace Liquid
{
    public class Settings : IDisposable, ISettings, INotifyPropertyChanged
    {
        /// <summary>
        /// Native UI settings manager created in the constructor and freed in Dispose; every UI
        /// flag property reads and writes through it.
        /// </summary>
        private readonly unsafe LiquidFFI.ui_settings_manager_t* settings;
        /// <summary>
        /// Unmanaged ANSI copy of the bundle ID, passed to the services and Stargate lookups and to
        /// the services reset; released with FreeHGlobal in Dispose, matching its
        /// StringToHGlobalAnsi allocation.
        /// </summary>
        private unsafe sbyte* BundleID { get; }
        private Server ServerRef { get; set; }
        /// <summary>
        /// Native server manager read once from the Server at construction; network resets,
        /// Stargate resets and per-setting writes go through it rather than through the settings
        /// manager.
        /// </summary>
        private unsafe LiquidFFI.liquid_server_manager_t* ServerPtrRef { get; set; }

        /// <summary>
        /// Gates HIDEnabled: while false, the getter reports null instead of reading the stored
        /// value.
        /// </summary>
        private bool HidInputAvailable { get; set; }

        public unsafe Settings(BundleID bundleID, List<Dependency> missingDeps, Server server)
        {
            BundleID = Utils.ToCString(bundleID.ToString());
            ServerRef = server;
            ServerPtrRef = ServerRef._server;
            // HID counts as available unless the missing list holds a NearHID entry whose
            // operation is anything but Remove; e.g. an empty list gives true, a NearHID entry
            // with Remove gives true, and a NearHID entry with any other operation gives false.
            HidInputAvailable = !missingDeps.Exists(dep => dep.Id == DependencyId.NearHID && dep.Operation != Operation.Remove);

            // The field is pinned so the native constructor can write the new manager pointer
            // straight into it; a readonly field may still be assigned this way inside the
            // constructor.
            fixed (LiquidFFI.ui_settings_manager_t** s = &this.settings)
            {
                LiquidFFI.Methods.ui_settings_manager_t_new(s, BundleID);
            }
        }

        public unsafe void Dispose()
        {
            // Frees the native manager before releasing the bundle ID string it was created with.
            LiquidFFI.Methods.ui_settings_manager_t_free(settings);
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)BundleID);
        }

        /// <summary>
        /// Resets every settings group to suggested values, then re-announces each bindable
        /// property; retinaModeAvailability goes to the Stargate reset, where null triggers an FPS
        /// measurement.
        /// </summary>
        public Task ResetToSuggested(bool? retinaModeAvailability)
        {
            async Task DoIt()
            {
                Logger.InfoMessage("About to reset prefs to the suggested values...");

                // Each reset logs its own failure and returns normally, so later steps still run
                // when an earlier one fails.
                ResetUISettings();
                ResetServicesSettings();
                unsafe
                {
                    Result r = new(LiquidFFI.Methods.liquid_server_manager_reset_network_prefs(ServerPtrRef));
                    if (!r.IsOk)
                    {
                        Logger.ErrorMessage($"Could not reset Network prefs");
                    }
                }

                Logger.InfoMessage("Disabling connectivity to reset settings");
                // Do it in the background not to cause a deadlock.
                await Task.Run(() => ServerRef.SetConnectivityEnabled(false));
                // The retina and Stargate resets run while connectivity is off, and connectivity
                // is switched back on only after both finish.
                ResetLunaRetinaSettings();
                await ResetStargateSettings(retinaModeAvailability);

                Logger.InfoMessage("Re-enabling connectivity after settings reset");
                ServerRef.SetConnectivityEnabled(true);

                // Trigger all events
                PropertyChanged?.Invoke(this, new(nameof(Boarded)));
                PropertyChanged?.Invoke(this, new(nameof(CheckDepsEveryLaunch)));
                PropertyChanged?.Invoke(this, new(nameof(ManualWiFiOptionInHome)));
                PropertyChanged?.Invoke(this, new(nameof(CloseToSysTray)));
                PropertyChanged?.Invoke(this, new(nameof(ShowWelcomeScreen)));
                PropertyChanged?.Invoke(this, new(nameof(GPUDiffEnabled)));
                PropertyChanged?.Invoke(this, new(nameof(HIDEnabled)));
                PropertyChanged?.Invoke(this, new(nameof(RetinaModeEnabled)));
            }

            return DoIt();
        }

        /// <summary>
        /// Launch-time variant of the reset: no network prefs reset, no connectivity toggle, retina
        /// forced off by passing false so no FPS test runs, and no PropertyChanged notifications.
        /// </summary>
        public async Task PerformOnLaunchFactoryReset()
        {
            ResetUISettings();
            ResetServicesSettings();
            ResetLunaRetinaSettings();
            await ResetStargateSettings(false);
        }

        private unsafe void ResetUISettings()
        {
            // Restores the UI manager's defaults; a failure is logged with the Result text and not
            // thrown.
            Result r = new(LiquidFFI.Methods.ui_settings_reset_defaults(settings));
            if (!r.IsOk)
            {
                Logger.ErrorMessage($"could not reset UI prefs: {r}");
            }
        }

        private unsafe void ResetServicesSettings()
        {
            // Services defaults are addressed by bundle ID, not through the settings manager.
            Result r = new(LiquidFFI.Methods.services_settings_reset_defaults(BundleID));
            if (!r.IsOk)
            {
                Logger.ErrorMessage($"could not reset Services prefs: {r}");
            }
        }

        /// <summary>
        /// Decides whether retina mode should be on, then resets the Stargate prefs with that
        /// choice.
        /// </summary>
        private Task ResetStargateSettings(bool? retinaModeAvailability)
        {
            async Task DoIt()
            {
                bool willEnable;
                if (retinaModeAvailability.HasValue)
                {
                    willEnable = retinaModeAvailability.Value;
                }
                else
                {
                    // Profiling runs on the thread pool; a null result counts as unsupported. E.g.
                    // fps null gives false, fps equal to RetinaMinFPSSupported gives true, and one
                    // frame below gives false.
                    int? fps = await Task.Run(RetinaProfiler.FPSPerformance);
                    willEnable = fps.HasValue && fps.Value >= StargateApp.RetinaMinFPSSupported;
                    Logger.InfoMessage($"Retina test performed {fps} FPS, WillEnable = {willEnable}");
                }

                unsafe
                {
                    // The native side takes booleans as a byte, 1 for true and 0 for false; every
                    // setter below uses the same conversion.
                    Result r = new(LiquidFFI.Methods.liquid_server_manager_reset_stargate_prefs(ServerPtrRef, (byte)(willEnable ? 1 : 0)));
                    if (!r.IsOk)
                    {
                        Logger.ErrorMessage($"could not reset Stargate prefs: {r}");
                    }
                }
            }

            return DoIt();
        }

        /// <summary>
        /// Only NearHID changes availability, and only to true; nothing here raises PropertyChanged
        /// for HIDEnabled.
        /// </summary>
        public void OnNewFeatureAvailable(DependencyId feature)
        {
            if (feature == DependencyId.NearHID)
            {
                HidInputAvailable = true;
            }
        }

        public void LunaSetRetinaEnabled(bool enabled) =>
            ServerRef.LunaSetRetinaEnabled(enabled);

        public void ResetLunaRetinaSettings() =>
            ServerRef.ResetLunaRetinaSettings();

        public event PropertyChangedEventHandler? PropertyChanged;

        public unsafe bool Boarded
        {
            get
            {
                // On a failed read the getter logs and returns this initial false, so false can
                // also mean the read failed.
                bool boarded = false;
                Result r = new(LiquidFFI.Methods.ui_settings_get_boarded(settings, &boarded));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not get \"boarded\" UI setting!");
                }

                return boarded;
            }

            set
            {
                Result r = new(LiquidFFI.Methods.ui_settings_set_boarded(settings, (byte)(value ? 1 : 0)));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not set \"boarded\" UI setting");
                }

                // The notification fires even when the native write failed, so bound views re-read
                // and may see the unchanged value.
                PropertyChanged?.Invoke(this, new(nameof(Boarded)));
            }
        }

        public unsafe bool CheckDepsEveryLaunch
        {
            get
            {
                bool value = false;
                Result r = new(LiquidFFI.Methods.ui_settings_get_check_deps_every_launch(settings, &value));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("could not get \"check_deps_every_launch\" UI setting");
                }

                return value;
            }

            set
            {
                Result r = new(LiquidFFI.Methods.ui_settings_set_check_deps_every_launch(settings, (byte)(value ? 1 : 0)));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("could not set \"check_deps_every_launch\" UI setting");
                }

                PropertyChanged?.Invoke(this, new(nameof(CheckDepsEveryLaunch)));
            }
        }

        public unsafe bool ManualWiFiOptionInHome
        {
            get
            {
                // Unlike the other UI flags, this one falls back to true when the native read
                // fails.
                bool value = true;
                Result r = new(LiquidFFI.Methods.ui_settings_get_manual_wifi_option_in_home(settings, &value));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not get \"manual_wifi_option_in_home\" UI setting!");
                }

                return value;
            }

            set
            {
                Result r = new(LiquidFFI.Methods.ui_settings_set_manual_wifi_option_in_home(settings, (byte)(value ? 1 : 0)));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not set \"manual_wifi_option_in_home\" UI setting");
                }

                PropertyChanged?.Invoke(this, new(nameof(ManualWiFiOptionInHome)));
            }
        }

        public unsafe bool CloseToSysTray
        {
            get
            {
                bool value = false;
                Result r = new(LiquidFFI.Methods.ui_settings_get_close_to_systray(settings, &value));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not get \"close_to_systray\" UI setting!");
                }

                return value;
            }

            set
            {
                Result r = new(LiquidFFI.Methods.ui_settings_set_close_to_systray(settings, (byte)(value ? 1 : 0)));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not set \"close_to_systray\" UI setting");
                }

                PropertyChanged?.Invoke(this, new(nameof(CloseToSysTray)));
            }
        }

        public unsafe bool ShowWelcomeScreen
        {
            get
            {
                bool value = false;
                Result r = new(LiquidFFI.Methods.ui_settings_get_show_welcome_screen(settings, &value));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not get \"show_welcome_screen\" UI setting!");
                }

                return value;
            }

            set
            {
                Result r = new(LiquidFFI.Methods.ui_settings_set_show_welcome_screen(settings, (byte)(value ? 1 : 0)));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not set \"show_welcome_screen\" UI setting");
                }

                PropertyChanged?.Invoke(this, new(nameof(ShowWelcomeScreen)));
            }
        }

        public unsafe bool RetinaModeEnabled
        {
            get
            {
                bool value = false;
                // Reads go through the Stargate settings store keyed by bundle ID, while the
                // setter writes through the server manager.
                Result r = new(LiquidFFI.Methods.stargate_settings_get_retina_mode_enabled(BundleID, &value));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not get \"retina_mode_enabled\" Stargate setting");
                }

                return value;
            }

            set
            {
                // The setting is a tagged union: the tag selects the variant and only the matching
                // member is filled, Anonymous1 for RetinaMode here, Anonymous2 for GpuDiff and
                // Anonymous3 for HidInput. Like those two setters, this one raises no
                // PropertyChanged.
                LiquidFFI.liquid_server_manager_setting stg = new();
                stg.tag = LiquidFFI.liquid_server_manager_setting_Tag.RetinaMode;
                stg.Anonymous.Anonymous1.retina_mode = (byte)(value ? 1 : 0);

                Result r = new(LiquidFFI.Methods.liquid_server_manager_set_setting(ServerPtrRef, stg));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not set \"retina_mode_enabled\" Stargate setting");
                }
            }
        }

        public unsafe void RevokeAccessToKnownDevices()
        {
            Result r = new(LiquidFFI.Methods.liquid_server_manager_reset_network_secret(ServerPtrRef));
            if (!r.IsOk)
            {
                Logger.ErrorMessage("Could not reset network prefs secret");
                Logger.ErrorMessage("Failed to revoke access to known devices");
            }
            else
            {
                // Disconnecting is attempted only after the secret reset succeeds; when that reset
                // fails, both error lines are logged and no disconnect is tried.
                Result r2 = new(LiquidFFI.Methods.liquid_server_manager_disconnect(ServerPtrRef));
                if (!r2.IsOk)
                {
                    Logger.ErrorMessage("Could not disconnect server after revoking access to known devices");
                }
            }
        }

        public unsafe bool GPUDiffEnabled
        {
            get
            {
                bool value = false;
                Result r = new(LiquidFFI.Methods.services_settings_get_gpu_diff(BundleID, &value));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not get \"gpu_diff\" Services setting");
                }

                return value;
            }

            set
            {
                LiquidFFI.liquid_server_manager_setting stg = new();
                stg.tag = LiquidFFI.liquid_server_manager_setting_Tag.GpuDiff;
                stg.Anonymous.Anonymous2.gpu_diff = (byte)(value ? 1 : 0);

                Result r = new(LiquidFFI.Methods.liquid_server_manager_set_setting(ServerPtrRef, stg));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not set \"gpu_diff\" Services setting");
                }
            }
        }

        public unsafe bool? HIDEnabled
        {
            get
            {
                // Null means HID is unavailable, while false means off or an unreadable setting.
                if (!HidInputAvailable)
                {
                    return null;
                }

                bool value = false;
                Result r = new(LiquidFFI.Methods.services_settings_get_hid_input(BundleID, &value));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not get \"pen_input_backend\" Services setting");
                }

                return value;
            }

            set
            {
                LiquidFFI.liquid_server_manager_setting stg = new();
                stg.tag = LiquidFFI.liquid_server_manager_setting_Tag.HidInput;
                // A null value throws InvalidOperationException at .Value, so callers may assign
                // only true or false.
                stg.Anonymous.Anonymous3.hid_input = (byte)(value!.Value ? 1 : 0);

                Result r = new(LiquidFFI.Methods.liquid_server_manager_set_setting(ServerPtrRef, stg));
                if (!r.IsOk)
                {
                    Logger.ErrorMessage("Could not set \"pen_input_backend\" Services setting");
                }
            }
        }
    }
}
