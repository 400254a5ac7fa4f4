/*
 * Validates and refreshes software licenses against a remote license service and keeps the current
 * license policy (Demo or Full) as an observable property. ValidateSoft decrypts the locally
 * stored key with bytes taken from the hardware ID, asks the server for a lease through
 * RequestLicense, and falls back to offline time rules when no answer comes. If the result is
 * Demo, it tries the user's other "FEMU" vouchers. It then re-encrypts the updated local state
 * into a new key. Every outcome either sets LicensePolicy or throws, and any exception in
 * ValidateSoft forces the policy back to Demo before it is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RALBENOR.Data;
using RALBENOR.Utils.Extensions;
using RALBENOR.Utils.Interfaces;
using ReactiveUI;
using RestSharp;
using DataFormat = RestSharp.DataFormat;
using Method = RestSharp.Method;

namespace RALBENOR.Utils.Licensing;

public sealed class LicenseManager : ReactiveObject, ILicenseManager
{
    /// <summary>
    /// Used as the timeout of every RestClient built here, so a stalled server call can block
    /// validation for up to 25 minutes.
    /// </summary>
    public static readonly TimeSpan S_RequestTimeout = TimeSpan.FromMinutes(25);
    /// <summary>
    /// ValidateSoft marks a license as expiring when less than this span is left before its expiry.
    /// </summary>
    public static readonly TimeSpan S_ThreeDaysSpan = TimeSpan.FromDays(3);
    /// <summary>
    /// Serves as the longest time since the last successful server check before an offline Full
    /// license drops to Demo. It is also the lease length given for a successful free (FEMU)
    /// request.
    /// </summary>
    public static readonly TimeSpan S_ThirtyDaysSpan = TimeSpan.FromDays(30);

    public const string FemuVoucherStart = "FEMU";

    private readonly IInternetProvider _internetProvider;
    private readonly RALBENOR.Data.IHardwareIdProvider _hardwareIdProvider;
    private readonly ILicenseSerializer _licenseSerializer;
    private readonly ILicenseDecryptor _decryptor;
    private readonly ITimingProvider _timingProvider;
    private readonly Logger.IRalbenorLogger logger;

    private LicensePolicyType _licensePolicy;

    public TimeSpan FullLicenseGracePeriod { get; } = TimeSpan.FromDays(3);

    public TimeSpan DemoLicensePeriod { get; } = TimeSpan.FromDays(30);

    /// <summary>
    /// Only logger and hardwareIdProvider are required and checked for null. The other
    /// collaborators get default implementations, so tests can inject fakes.
    /// </summary>
    public LicenseManager(RALBENOR.Data.IHardwareIdProvider hardwareIdProvider,
        Logger.IRalbenorLogger logger, LicensePolicyType policy = LicensePolicyType.Demo,
        IInternetProvider? internetProvider = null,
        ILicenseSerializer? licenseSerializer = null,
        ILicenseDecryptor? licenseDecryptor = null,
        ITimingProvider? timingProvider = null)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        LicensePolicy = policy;
        _hardwareIdProvider = hardwareIdProvider ?? throw new ArgumentNullException(nameof(hardwareIdProvider));
        _internetProvider = internetProvider ?? new InternetProvider();
        _licenseSerializer = licenseSerializer ?? new LicenseSerializer();
        _decryptor = licenseDecryptor ?? new OfflineLicenseDecryptor();
        _timingProvider = timingProvider ?? new TimingProvider();
    }

    /// <summary>
    /// This routes vouchers by a "FEMU" prefix. RequestLicense routes by "FEMU" appearing anywhere
    /// in the voucher, so a voucher with "FEMU" in the middle takes the offline provider here but
    /// the free endpoint there.
    /// </summary>
    public ILicenseProvider CreateLicenseProvider(string voucher)
    {
        if (voucher != null && voucher.StartsWith(FemuVoucherStart))
            return new FemuLicenseProvider(this, _timingProvider);

        return new OfflineLicenseProvider(_hardwareIdProvider, this, logger, _internetProvider, _licenseSerializer,
            _decryptor, _timingProvider);
    }

    /// <summary>
    /// RaiseAndSetIfChanged only notifies subscribers when the value actually changes, so repeated
    /// assignments of Demo in ValidateSoft do not trigger repeated notifications.
    /// </summary>
    public LicensePolicyType LicensePolicy
    {
        get => _licensePolicy;
        set => this.RaiseAndSetIfChanged(ref _licensePolicy, value);
    }

    public TimeSpan GetFullLicenseGracePeriod() => FullLicenseGracePeriod;

    public async Task<License?> ValidateSoft(string voucherCode, string email, string key, DateTimeOffset now)
    {
        // Empty strings short-circuit to a Demo license with no server call. A null voucher or
        // email is not caught here and goes on into the try block.
        if (voucherCode == string.Empty || email == string.Empty)
        {
            LicensePolicy = LicensePolicyType.Demo;
            return new License
            {
                Policy = LicensePolicy,
                Expiry = DateTimeOffset.MinValue
            };
        }

        try
        {
            // An empty key or one that cannot be decrypted gives a fresh LicenseKey, so a corrupt
            // key behaves like a missing one.
            var localLicense = ToLocalLicense(key);

            var remoteLicense = await RequestLicense(voucherCode, email, CancellationToken.None).ConfigureAwait(false);
            var detail = string.Empty;

            // This is the offline branch: the server gave no usable answer, so the decision rests
            // only on the timestamps stored in the local key.
            if (remoteLicense?.Meta == null)
            {
                // A stored local check time later than the current clock, or a now more than 25
                // days past expiry, ends in Demo with an expired error. For example, expiry on day
                // 0 and now on day 26 throws.
                if (localLicense.TimeLocal > DateTimeOffset.UtcNow || now > localLicense.Expiry.AddDays(25))
                {
                    LicensePolicy = LicensePolicyType.Demo;
                    throw new ExpiredLicenseException(localLicense.Expiry.ToString("d"));
                }

                // A Full policy survives offline for 30 days after the last successful server
                // contact. On day 31 it is downgraded here.
                if (localLicense.TimeLocal + S_ThirtyDaysSpan < DateTimeOffset.UtcNow &&
                    LicensePolicy != LicensePolicyType.Demo)
                {
                    LicensePolicy = LicensePolicyType.Demo;
                    throw new NoConnectionLicenseException(string.Empty);
                }

                // The policy is not changed on this line, but the catch block below still sets it
                // to Demo.
                if (now > localLicense.Expiry && LicensePolicy != LicensePolicyType.Demo)
                    throw new NoConnectionLicenseException(string.Empty);
            }
            else
            {
                // Full requires both a valid server answer and an expiry after now. A valid lease
                // that has already expired still yields Demo.
                LicensePolicy = remoteLicense.Meta.Valid && remoteLicense.Data.Attributes.Expiry > now
                    ? LicensePolicyType.Full
                    : LicensePolicyType.Demo;
                // The server's detail text is kept only for invalid answers. It later decides
                // whether an InvalidLicenseException is thrown.
                detail = remoteLicense.Meta.Valid ? string.Empty : remoteLicense.Meta.Detail;
                localLicense.Expiry = remoteLicense.Data.Attributes.Expiry;
                localLicense.TimeServer = remoteLicense.Meta.Ts;
                localLicense.TimeLocal = DateTimeOffset.UtcNow;
            }

            // This constant is set by RequestFreeLicense when the free endpoint answers 402.
            if (remoteLicense?.Meta?.Constant == "OUT_OF_MEMORY_FREE")
                throw new FemuProgramStoppedException(remoteLicense.Meta.Detail);

            // A missing server answer gives a null constant, so the voucher search also runs in
            // offline Demo cases. Only an explicit "UNAUTHORIZED" answer skips it.
            if (remoteLicense?.Meta?.Constant != "UNAUTHORIZED" && LicensePolicy == LicensePolicyType.Demo)
            {
                var vouchers = await GetAvailableVouchers(email).ConfigureAwait(false);

                // The vouchers arrive newest order first, so the most recent valid and unexpired
                // voucher wins. The loop stops at the first match.
                foreach (var voucher in vouchers)
                {
                    if (voucher.VoucherCode == voucherCode)
                        continue;

                    var otherLicense = await RequestLicense(voucher.VoucherCode, email, CancellationToken.None)
                        .ConfigureAwait(false);

                    if (otherLicense?.Meta == null)
                        continue;

                    if (otherLicense.Meta.Valid && otherLicense.Data.Attributes.Expiry > now)
                    {
                        voucherCode = voucher.VoucherCode;
                        LicensePolicy = LicensePolicyType.Full;
                        localLicense.Expiry = otherLicense.Data.Attributes.Expiry;
                        localLicense.TimeServer = otherLicense.Meta.Ts;
                        localLicense.TimeLocal = DateTimeOffset.UtcNow;
                        break;
                    }
                }
            }

            // The difference is negative for an already past expiry, so IsExpiring is also true
            // then. For example, an expiry 2 days ahead gives 2 < 3, which is true.
            var license = new License
            {
                Policy = LicensePolicy,
                Voucher = voucherCode,
                Email = email,
                Expiry = localLicense.Expiry,
                IsExpiring = localLicense.Expiry.Subtract(now) < S_ThreeDaysSpan,
                Key = ToRemoteLicense(localLicense)
            };

            // The exception carries the built license, so callers still receive the re-encrypted
            // key and voucher data.
            if (LicensePolicy == LicensePolicyType.Demo && detail != string.Empty)
                throw new InvalidLicenseException(detail, license);

            return license;
        }
        catch (Exception e)
        {
            LicensePolicy = LicensePolicyType.Demo;
            Log.Error($"Exception at ValidateSoft => " + e);
            throw;
        }
    }

    /// <summary>
    /// On any unsuccessful response this returns null and leaves the policy unchanged. On success
    /// the policy becomes Demo and only the email is filled in.
    /// </summary>
    public async Task<License?> DeactivateMachine(string voucher, string email)
    {
        var options = new RestClientOptions(AppConstraints.FreeApiDomain)
        {
            Timeout = S_RequestTimeout
        };

        var client = new RestClient(options);
        var request =
            new RestRequest($"{AppConstraints.EzFreeCheckoutUrl}/lease", Method.Post);
        request.AddHeader("Content-Type", "application/vnd.api+json");
        request.AddHeader("Accept", "application/vnd.api+json");
        request.AddHeader("Authorization", "Bearer " + Sha256Hash(AppConstraints.ApiSignature));

        var networkInterfaces = NetworkUtils.GetNetworkInterfaces();
        // The first listed network interface supplies the reported IP address. With no interfaces,
        // LOCALHOST is used instead.
        var ipAddress =
            networkInterfaces.Any() ? networkInterfaces[0].IpAddress : NetworkUtils.LOCALHOST;

        var body = LicenseRequest.ToJson(new LicenseRequest
        {
            HardwareId = GetHardwareId(),
            VoucherCode = voucher,
            CustomerEmail = email,
            UserName = email.Split('@', StringSplitOptions.None)[0],
            AccessIp = ipAddress
        });

        request.AddBody(body, "application/json");
        request.RequestFormat = DataFormat.Json;

        var cancellationToken = new CancellationTokenSource();

        var cResp = await client
            .ExecutePostAsync(request, cancellationToken.Token)
            .ConfigureAwait(false);

        if (!cResp.IsSuccessful)
            return null;

        LicensePolicy = LicensePolicyType.Demo;

        return new License
        {
            Email = email
        };
    }

    private async Task<KeygenLicense?> RequestLicense(string voucherKey, string email, CancellationToken cancellationToken)
    {
        // Free vouchers use a different endpoint with a different body shape and status-code
        // handling.
        if (voucherKey.Contains("FEMU"))
            return await RequestFreeLicense(voucherKey, email).ConfigureAwait(false);

        var options = new RestClientOptions(AppConstraints.ApiDomain)
        {
            Timeout = S_RequestTimeout
        };

        var client = new RestClient(options);
        var request = new RestRequest($"{AppConstraints.CheckoutUrl}/lease", Method.Post);
        request.AddHeader("Authorization", "Bearer " + Sha256Hash(AppConstraints.ApiSignature));

        request.AddHeader("Content-Type", "application/vnd.api+json");
        request.AddHeader("Accept", "application/vnd.api+json");

        var networkInterfaces = NetworkUtils.GetNetworkInterfaces();
        var ipAddress =
            networkInterfaces.Any() ? networkInterfaces[0].IpAddress : NetworkUtils.LOCALHOST;

        var body = LicenseRequest.ToJson(new LicenseRequest
        {
            HardwareId = GetHardwareId(),
            VoucherCode = voucherKey,
            CustomerEmail = email,
            UserName = email.Split('@', StringSplitOptions.None)[0],
            AccessIp = ipAddress
        });

        request.AddBody(body, "application/json");
        request.RequestFormat = DataFormat.Json;

        KeygenLicense? license;
        try
        {
            var cResp = await client
                .ExecutePostAsync(request, cancellationToken)
                .ConfigureAwait(false);

            var content = cResp.Content;
            // The response body is treated as a quoted string: the first and last characters are
            // dropped and escaped quotes are removed before JSON parsing. A body of 2 characters
            // or fewer becomes empty.
            var output = content.Length > 2
                ? content[1..^1].Replace("\\\"", "")
                : string.Empty;

            // A body containing "Normal protocol" is turned into a default license with an
            // explanatory detail instead of being parsed.
            if (output.IndexOf("Normal protocol") != -1)
            {
                license = KeygenLicense.Default();
                license.Meta.Detail = "Dateformat rule error! Please change the environment of your pc.";
                return license;
            }

            license = KeygenLicense.FromJson(output);
        }
        catch (Exception e)
        {
            Log.Error($"Exception at RequestLicense => " + e);
            license = null;
        }

        return license;
    }

    private async Task<KeygenLicense?> RequestFreeLicense(string voucherKey, string email)
    {
        var options = new RestClientOptions(AppConstraints.FreeApiDomain)
        {
            Timeout = S_RequestTimeout
        };

        var client = new RestClient(options);
        var request =
            new RestRequest($"{AppConstraints.GetFreeCheckoutUrl}/lease", Method.Post);

        KeygenLicense? license;
        try
        {
            // Unlike the other endpoints, the hashed signature travels in the JSON body rather
            // than in an Authorization header.
            var body = FemuRequest.ToJson(new FemuRequest
            {
                Bearer = Sha256Hash(AppConstraints.ApiSignature),
                HardwareId = GetHardwareId(),
                VoucherCode = voucherKey,
                CustomerEmail = email
            });

            var cts = new CancellationTokenSource();

            request.AddHeader("Content-Length", body.Length);
            request.AddBody(body, "application/json");
            request.RequestFormat = DataFormat.Json;

            var cResp = await client
                .ExecutePostAsync(request, cts.Token)
                .ConfigureAwait(false);

            Log.Information(cResp.Content);

            license = KeygenLicense.Default();

            // A 402 status marks the free quota as used up. The detail is cut down to the "Request
            // made by..." fragment up to the first comma when that fragment is present.
            if ((int)cResp.StatusCode == 402)
            {
                var output = cResp.Content;
                var match = new Regex("Request made by[^,]+").Match(output);

                if (match.Success)
                    output = match.Value;

                license.Meta.Detail = output;
                license.Meta.Valid = false;
                license.Meta.Constant = "OUT_OF_MEMORY_FREE";
            }
            else if ((int)cResp.StatusCode == 200)
            {
                // The server sends no expiry for free leases, so a 30-day lease starting now is
                // assumed locally.
                license.Meta.Valid = true;
                license.Data.Attributes.Expiry = DateTimeOffset.UtcNow.Add(S_ThirtyDaysSpan);
            }
            else
            {
                // Valid is left at whatever KeygenLicense.Default() sets.
                license.Meta.Detail = "The license server returned an unexpected response.";
            }
        }
        catch (Exception e)
        {
            Log.Error($"Exception at RequestLicense => " + e);
            license = null;
        }

        return license;
    }

    /// <summary>
    /// Only vouchers containing "FEMU" are kept, sorted by order date, newest first. Any error or
    /// unsuccessful response gives an empty list, so the fallback loop in ValidateSoft simply does
    /// nothing.
    /// </summary>
    public static async Task<List<LicenseVoucher>> GetAvailableVouchers(string email)
    {
        try
        {
            var client = new RestClient(AppConstraints.ApiDomain);
            // A fresh bearer is generated for each call and sent as a query parameter.
            var bearer = RandomPassword();
            var request = new RestRequest(
                $"{AppConstraints.GetUserProfileRegister}?email={System.Web.HttpUtility.UrlEncode(email)}&x-bearer={bearer}");

            var cts = new CancellationTokenSource();

            var cResp = await client
                .ExecuteGetAsync(request, cts.Token)
                .ConfigureAwait(false);

            var serverResponse = LicenseServerResponse.FromJson(cResp.Content);

            if (serverResponse != null && serverResponse.Success && serverResponse.Vouchers != null)
            {
                return serverResponse.Vouchers
                    .FindAll(p => p.VoucherCode.Contains("FEMU"))
                    .OrderByDescending(p => p.OrderDate)
                    .ToList();
            }
        }
        catch (Exception e)
        {
            Log.Error("Exception User Vouchers " + e);
        }

        return new List<LicenseVoucher>();
    }

    public string GetHardwareId() => _hardwareIdProvider.GetHardwareId();

    private LicenseKey ToLocalLicense(string key)
    {
        try
        {
            // The same hardware-ID byte slices are used by ToRemoteLicense. A key therefore only
            // decrypts on a machine that reports the same hardware ID.
            return string.IsNullOrEmpty(key)
                ? new LicenseKey()
                : LicenseKey.FromJson(Utils.DecryptStringFromBytes_Aes(Convert.FromBase64String(key),
                    Utils.ToBytes(GetHardwareId(), 0, 39), Utils.ToBytes(GetHardwareId(), 39, 5)));
        }
        catch (Exception e)
        {
            Log.Error("Exception at ToLocalLicense => " + e);
            return new LicenseKey();
        }
    }

    private string ToRemoteLicense(LicenseKey localLicense) => Convert.ToBase64String(
        Utils.EncryptStringToBytes_Aes(LicenseKey.ToJson(localLicense),
            Utils.ToBytes(GetHardwareId(), 0, 39), Utils.ToBytes(GetHardwareId(), 39, 5)));

    /// <summary>
    /// Produces the lowercase hexadecimal SHA-256 digest of the UTF-8 bytes, which is always 64
    /// characters.
    /// </summary>
    public static string Sha256Hash(string value)
    {
        var sb = new StringBuilder();

        using SHA256 sha256 = SHA256.Create();
        // ComputeHash - returns byte array  
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
        // Convert byte array to a string   
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The result is a random number from 1 to 14, then 10 random hex characters, then the
    /// character-code sum of those characters modulo that number. For example, random 7 with
    /// "0000000000" gives a sum of 480, and 480 % 7 = 4, so the result is "700000000004".
    /// </summary>
    private static string RandomPassword(int size = 10)
    {
        const string valid = "0123456789abcdef";
        var res = "";
        for (var i = 0; i < size; i++)
            res += valid[RandomNumberGenerator.GetInt32(0, valid.Length - 1)];

        var result = TokenHash(res);
        var random = RandomNumberGenerator.GetInt32(1, 15);
        var mod = result % random;

        return $"{random}{res}{mod}";
    }

    /// <summary>
    /// Sums the character codes, each passed through Convert.ToByte. This is fine for the hex
    /// characters RandomPassword supplies, but a character above 255 would throw.
    /// </summary>
    private static int TokenHash(string value)
    {
        var returnResult = 0;
        value.ForEach(a => { returnResult += Convert.ToByte(a); });

        return returnResult;
    }
}
