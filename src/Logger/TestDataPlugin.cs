/*
 * Works out whether the image sitemap plugin is licensed for the current store and exposes the
 * result through async status getters. The constructor calls RefreshRegister, which resets the
 * public state, reads the serial number setting and hands it to Register. Register checks the
 * serial's prefix, type and encoded date against the nopCommerce release date, then XORs each
 * candidate store host with a date-prefixed key and compares the result with the rest of the
 * serial. A trial end date fetched from a licence server is held in a static field shared by every
 * instance and is consulted only when the plugin is neither registered nor expired.
 */
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Stores;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelveVo.Plugin.Misc.ImageSitemap.Logger
{
    /// <summary>
    /// The public fields hold the outcome of the last RefreshRegister call and are overwritten each
    /// time it runs.
    /// </summary>
    public class TestDataPlugin
    {

        /// <summary>
        /// Store Url
        /// </summary>
        public string StoreUrl = "www.melvevo.com";

        /// <summary>
        /// IsRegisted
        /// </summary>
        public bool IsRegisted = false;

        /// <summary>
        /// Expired
        /// </summary>
        public bool IsExpired = false;

        /// <summary>
        /// Error Message
        /// </summary>
        public string ErrorMessage = "";

        /// <summary>
        /// Registration result
        /// </summary>
        private string RegResult;

        public TestDataPlugin()
        {
            // Registration is evaluated eagerly, so constructing an instance resolves services
            // from EngineContext and queries the store list.
            RefreshRegister();
        }

        /// <summary>
        /// Refresh Register 
        /// </summary>
        public void RefreshRegister()
        {
            // Every field is reset first, so an earlier success never survives a refresh after the
            // serial was changed or removed.
            StoreUrl = "www.melvevo.com";
            IsRegisted = false;
            IsExpired = false;
            ErrorMessage = "";
            ISettingService service = EngineContext.Current.Resolve<ISettingService>();
            // Without a setting service the reset defaults stand: not registered, not expired and
            // no message.
            if (null == service)
            {
                return;
            }
            // The key follows the ClassName.PropertyName form that nopCommerce uses for properties
            // of a settings class.
            var regResult = service.GetSettingByKey<string>($"{nameof(ImageSitemapSettings)}.{nameof(ImageSitemapSettings.SerialNumber)}");
            if (string.IsNullOrWhiteSpace(regResult))
            {
                // A null or blank serial becomes empty so Trim never sees null; Register then
                // skips the date parsing and relies on the host comparison alone.
                regResult = "";
            }
            RegResult = regResult.Trim();
            this.Register();
        }

        private string GetUrlNew(string url)
        {
            url = (url == null ? "www.melvevo.com" : url).Trim().ToLower();
            if (url.StartsWith("/"))
            {
                url = url.Substring(1);
            }
            url = url.Replace(@"\", "").Replace(@"//", "");
            if (url.EndsWith("/"))
            {
                url = url.Substring(0, url.Length - 1);
            }
            if (url.StartsWith("www."))
            {
                url = url.Substring(4, url.Length - 4);
            }
            if (string.IsNullOrEmpty(url))
            {
                url = "www.melvevo.com";
            }
            // A host that normalises to localhost marks the instance registered whatever the
            // serial says, and nothing later in Register sets the flag back to false.
            if (url.Equals("localhost"))
            {
                IsRegisted = true;
            }
            return url.Trim();
        }

        private bool VerStoreUrl(string url)
        {
            return false;
        }

        /// <summary>
        /// Register
        /// </summary>
        /// <returns></returns>
        private void Register()
        {
            string url;
            // regResult starts as the whole serial; only a valid, unexpired serial is cut to its
            // tail and paired with a date, otherwise the host comparison runs with the full serial
            // and an empty date.
            var regResult = RegResult;
            string date = "";
            // A serial is parsed only when it has the fixed prefix and at least 14 characters;
            // characters 12 and 13 give the type, and only the two types below go further.
            if (!string.IsNullOrWhiteSpace(regResult) && regResult.StartsWith("21F2") && regResult.Length >= 14)
            {
                string type = regResult.Substring(12, 2);
                if (type.Equals("08") || type.Equals("cm"))
                {
                    int day = 0;
                    int month = 0;
                    int year = 0;
                    // Positions 4-5, 6-7 and 8-11 hold the day, month and year as numbers; any
                    // field that does not parse fails validation.
                    if (!int.TryParse(regResult.Substring(4, 2), out day) || !int.TryParse(regResult.Substring(6, 2), out month) || !int.TryParse(regResult.Substring(8, 4), out year))
                    {
                        IsRegisted = false;
                        ErrorMessage = "Validation check failed.";
                    }
                    else if (day == 0 || month == 0 || year == 0)
                    {
                        IsRegisted = false;
                        ErrorMessage = "Validation check failed.";
                    }
                    else
                    {
                        // Fixed offsets are subtracted before the date is built; an out-of-range
                        // result makes the DateTime constructor throw, which the catch turns into
                        // a failed validation.
                        day -= 36;
                        month -= 32;
                        year -= 4136;
                        DateTime? vdata = null;
                        try
                        {
                            vdata = new DateTime(year, month, day);
                        }
                        catch
                        {
                            vdata = null;
                        }
                        if (!vdata.HasValue)
                        {
                            ErrorMessage = "Validation check failed.";
                            IsRegisted = false;
                        }
                        else
                        {
                            DateTime endDate = vdata.Value;
                            // The encoded date starts one year of maintenance plus two days of
                            // grace, so a serial dated day D covers versions released up to D plus
                            // one year and two days. The expired branch does not return, so the
                            // host loop below still runs with the full serial and an empty date.
                            endDate = endDate.AddYears(1);
                            if (endDate.AddDays(2) < PluginLog.NopCommerceReleaseDate)
                            {
                                ErrorMessage = "Maintenance Updates expired.";
                                IsRegisted = false;
                                IsExpired = true;
                            }
                            else
                            {
                                // The cm type counts as registered without any host comparison;
                                // when no store or store URL exists it falls through to the host
                                // check with IsRegisted already true.
                                if (type.Equals("cm"))
                                {
                                    IsRegisted = true;
                                    IStoreService storeService = EngineContext.Current.Resolve<IStoreService>();
                                    Store store = storeService.GetAllStores().FirstOrDefault();
                                    if (null != store && !string.IsNullOrWhiteSpace(store.Url))
                                    {
                                        // StoreUrl here keeps the raw store URL and is not passed
                                        // through GetUrlNew, unlike on the other paths.
                                        StoreUrl = store.Url;
                                        return;
                                    }
                                }

                                // For type 08 the code to compare is everything after the
                                // 14-character header, and the date part of the key is the decoded
                                // date in yyMMdd form.
                                regResult = regResult.Substring(14);
                                endDate = vdata.Value;
                                date = endDate.ToString("yyMMdd");
                            }
                        }
                    }

                }
            }
            // Stores are tried in order; StoreUrl ends as the matching host, or as the last host
            // tried when none matched.
            foreach (Store storeItem in EngineContext.Current.Resolve<IStoreService>().GetAllStores())
            {
                if (!string.IsNullOrWhiteSpace(storeItem.Url))
                {
                    StoreUrl = GetUrlNew(storeItem.Url);
                    if (EqualCode2(StoreUrl.ToCharArray(), regResult, date))
                    {
                        IsRegisted = true;
                        break;
                    }
                }
                if (VerStoreUrl(StoreUrl))
                {
                    return;
                }
            }
            if (!IsRegisted)
            {
                // When no store matched, the host that IWebHelper reports gets one last
                // comparison, and StoreUrl keeps its normalised form.
                url = EngineContext.Current.Resolve<IWebHelper>().GetStoreHost(false);
                StoreUrl = GetUrlNew(url);
                if (EqualCode2(StoreUrl.ToCharArray(), regResult, date))
                {
                    IsRegisted = true;
                }
            }
        }

        /// <summary>
        /// 和密码进行异或运算
        /// </summary>
        /// <param name="data">源代码</param>
        /// <param name="password">密码</param>
        /// <returns></returns>
        private string JiaoHuo(char[] data, char[] password)
        {
            // Only the last decimal digit of each XOR result is kept, so the output is all digits
            // and as long as data. For example, 'a' (97) XOR 'F' (70) is 39, which adds '9'.
            StringBuilder result = new StringBuilder();
            for (short j = 0; j < data.Length; j++)
            {
                string strtemp;
                if (j < password.Length)
                {
                    strtemp = (data[j] ^ password[j]).ToString();
                }
                else
                {
                    strtemp = (data[j] ^ 'F').ToString();
                }
                result.Append(strtemp.Last());
            }
            return result.ToString();
        }

        /// <summary>
        /// Verify the Code
        /// </summary>
        /// <param name="data">Url</param>
        /// <param name="dataCode">Data Code</param>
        /// <param name="date">Date UTC</param>
        /// <returns></returns>
        private bool EqualCode2(char[] data, string dataCode, string date)
        {
            //Check Single
            if (JiaoHuo(data, (date + PluginLog.SystemName2).ToCharArray()).Equals(dataCode, StringComparison.InvariantCultureIgnoreCase))
            {
                // The key is the date (empty unless a type 08 serial passed) followed by one of
                // two fixed names, so a code binds the host, the date and the kind of certificate
                // together.
                return true;
            }

            //A General Certificate
            if (JiaoHuo(data, (date + PluginLog.SystemName2All).ToCharArray()).Equals(dataCode, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Setting key of the licence server's address
        /// </summary>
        public const string LicenceServerUrlSettingKey = "MelveVo.ImageSitemap.LicenceServerUrl";

        /// <summary>
        /// End of the trial that the licence server granted
        /// </summary>
        private static DateTime? TrialPeriodEnd;

        /// <summary>
        /// Errors and Debug describe only the latest RenewTrialPeriodAsync call, which clears
        /// Errors at its start and overwrites Debug in its finally block.
        /// </summary>
        private readonly List<string> Errors = new List<string>();

        private string Debug = "";

        public Task RefreshRegisterAsync()
        {
            // Runs synchronously, so the returned task has already completed.
            RefreshRegister();
            return Task.CompletedTask;
        }

        public Task<LicenseStatus> GetLicenseStatusAsync()
        {
            // Registered wins over maintenance expired, which wins over trial; a null
            // TrialPeriodEnd makes the lifted comparison false, so without a granted trial the
            // status is NotRegistered.
            if (IsRegisted)
            {
                return Task.FromResult(LicenseStatus.Registered);
            }
            if (IsExpired)
            {
                return Task.FromResult(LicenseStatus.MaintenanceExpired);
            }
            return Task.FromResult(TrialPeriodEnd > DateTime.UtcNow ? LicenseStatus.Trial : LicenseStatus.NotRegistered);
        }

        public Task<string> GetStoreUrlAsync()
        {
            return Task.FromResult(StoreUrl);
        }

        public Task<string> GetMessageAboutLicenceAsync()
        {
            if (IsRegisted)
            {
                return Task.FromResult("");
            }
            return Task.FromResult(string.IsNullOrEmpty(ErrorMessage) ? $"The plugin is not registered for {StoreUrl}." : ErrorMessage);
        }

        public string GetTrialPeriodEnd()
        {
            // Empty once the trial has lapsed or was never granted; Value is read only after the
            // lifted comparison has shown the field is non-null.
            return TrialPeriodEnd > DateTime.UtcNow ? TrialPeriodEnd.Value.ToString("yyyy-MM-dd") : "";
        }

        /// <summary>
        /// Asks the licence server to renew the trial for the store URL; it answers the trial's end
        /// </summary>
        /// <returns>Whether the server renewed it</returns>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            Errors.Clear();
            // A missing or invalid server URL setting surfaces as an exception, which the catch
            // records as an error instead of letting it reach the caller.
            var serverUrl = EngineContext.Current.Resolve<ISettingService>().GetSettingByKey<string>(LicenceServerUrlSettingKey);
            var debug = new StringBuilder($"RenewTrialPeriod: POST {serverUrl} storeUrl={StoreUrl}");
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var response = await client.PostAsync(serverUrl, new FormUrlEncodedContent(new Dictionary<string, string> { ["storeUrl"] = StoreUrl }));
                var answer = await response.Content.ReadAsStringAsync();
                debug.Append($" => {(int)response.StatusCode} {answer}");
                // Success needs a 2xx status and a body that parses as a date in the invariant
                // culture, adjusted to UTC; any other answer becomes an error, using the body text
                // when there is one.
                if (response.IsSuccessStatusCode && DateTime.TryParse(answer, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var trialEnd))
                {
                    // The field is static, so the renewed trial applies to every instance in the
                    // process.
                    TrialPeriodEnd = trialEnd;
                    return true;
                }
                Errors.Add(string.IsNullOrWhiteSpace(answer) ? $"The licence server answered {(int)response.StatusCode}." : answer);
            }
            catch (Exception exc)
            {
                debug.Append($" => {exc.Message}");
                Errors.Add(exc.Message);
            }
            finally
            {
                // The trace is stored on every path, including the early successful return.
                Debug = debug.ToString();
            }
            return false;
        }

        public string GetDebug()
        {
            return Debug;
        }

        public bool HasErrors()
        {
            return Errors.Any();
        }

        public IList<string> GetErrors()
        {
            // The live list is returned, so a caller's changes show up here and the next renewal
            // clears them.
            return Errors;
        }
    }



}
