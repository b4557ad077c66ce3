using BriroTix.WebData;
using System;
using System.Threading.Tasks;
using BriroTix.Licensing.Requests;
using BriroTix.Licensing.Responses;
using BriroTix.Web.Requests;
using Logging;

namespace BriroTix.Licensing
{
    /// <summary>
    /// Each call awaits the same request helper, logs any failure under its own code, and rethrows
    /// with throw;, which keeps the original stack trace. Callers still see the exception.
    /// </summary>
    public class LicenseServerClient
    {
        private static readonly AppLogger Log = new AppLogger("FXSMB");

        /// <summary>Base address of the licence server; BRIROTIX_LICENSE_SERVER or a test points it at a local stand-in.</summary>
        public static string BaseAddress { get; set; } = Environment.GetEnvironmentVariable("BRIROTIX_LICENSE_SERVER") ?? "https://licensing.example/wp-json/app/v1";

        /// <summary>
        /// The computer id goes in the URL path. license_key, version_time and login_email go in
        /// the JSON body.
        /// </summary>
        public static async Task<ComputerRegisterResponse> RegisterComputer(string computerId, string licenseKey, long versionTime, string loginEmail)
        {
            try
            {
                var urlLicenseComputerRegister = $"{BaseAddress}/license/computer/{computerId}/register";

                var request = new RegisterComputerRequest
                {
                    LicenseKey = licenseKey,
                    VersionTime = versionTime,
                    LoginEmail = loginEmail
                };

                return await ApiClient.SendRequestAsync<ComputerRegisterResponse>(urlLicenseComputerRegister, "POST", request);
            }
            catch (Exception e)
            {
                LicenseServerClient.Log.ErrorCodeException("50N8B", e);
                throw;
            }
        }

        public static async Task<ComputerStateResponse> GetComputerState(string computerId, long versionTime)
        {
            try
            {
                // Unlike the other computer calls, this is a GET, and the version time travels as
                // the ver_time query parameter rather than in a body.
                return await ApiClient.SendRequestAsync<ComputerStateResponse>(string.Format("{0}/license/computer/{1}/state?ver_time={2}", BaseAddress, computerId, versionTime), "GET");
            }
            catch (Exception e)
            {
                LicenseServerClient.Log.ErrorCodeException("MKP5N", e);
                throw;
            }
        }

        public static async Task<BaseResponse> UnregisterComputer(string computerId, string licenseKey)
        {
            try
            {
                var urlLicenseComputerUnregister = $"{BaseAddress}/license/computer/{computerId}/unregister";

                var request = new LicenseKeyRequest { LicenseKey = licenseKey };

                return await ApiClient.SendRequestAsync<BaseResponse>(urlLicenseComputerUnregister, "POST", request);
            }
            catch (Exception e)
            {
                LicenseServerClient.Log.ErrorCodeException("RAA2R", e);
                throw;
            }
        }

        /// <summary>
        /// Sends the same body as UnregisterComputer. Only the last path segment differs:
        /// reset-computers instead of unregister.
        /// </summary>
        public static async Task<BaseResponse> ResetComputers(string computerId, string licenseKey)
        {
            try
            {
                var urlLicenseComputerUnregister = $"{BaseAddress}/license/computer/{computerId}/reset-computers";

                var request = new LicenseKeyRequest { LicenseKey = licenseKey };

                return await ApiClient.SendRequestAsync<BaseResponse>(urlLicenseComputerUnregister, "POST", request);
            }
            catch (Exception e)
            {
                LicenseServerClient.Log.ErrorCodeException("RAA2R", e);
                throw;
            }
        }

        /// <summary>
        /// Sends a POST with no body. GetLoginSession and DeleteLoginSession put a state value in
        /// this same path.
        /// </summary>
        public static async Task<LoginSessionStartResponse> StartLoginSession()
        {
            try
            {
                var url = BaseAddress + "/license/user/login/session";
                return await ApiClient.SendRequestAsync<LoginSessionStartResponse>(url, "POST");
            }
            catch (Exception e)
            {
                LicenseServerClient.Log.ErrorCodeException("H1QPI", e);
                throw;
            }
        }

        public static async Task<LoginSessionResponse> GetLoginSession(string state)
        {
            try
            {
                var url = $"{BaseAddress}/license/user/login/session/{state}";
                return await ApiClient.SendRequestAsync<LoginSessionResponse>(url, "GET");
            }
            catch (Exception e)
            {
                LicenseServerClient.Log.ErrorCodeException("9JYN7", e);
                throw;
            }
        }

        public static async Task<BaseResponse> DeleteLoginSession(string state)
        {
            try
            {
                var url = $"{BaseAddress}/license/user/login/session/{state}";
                return await ApiClient.SendRequestAsync<BaseResponse>(url, "DELETE");
            }
            catch (Exception)
            {
                // Only the code is logged here, not the exception object.
                LicenseServerClient.Log.ErrorCode("FPQI7");
                throw;
            }
        }
    }
}
