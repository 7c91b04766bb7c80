/*
 * Reads the Windows last-boot time through a WMI query and turns its fixed-format CIM/DMTF
 * timestamp string into a UTC DateTimeOffset. ReadLastBootTimeUtc runs the query delegate on a
 * dedicated background thread, waits no longer than the configured timeout, and requires exactly
 * one string value before handing it to the strict parser. The parameterless constructor supplies
 * the real WMI query and a five-second deadline. The other constructor accepts any delegate that
 * returns raw property values, so parsing and the timeout path can run without WMI.
 */
namespace SylaNor.ResponseService;

using System.Globalization;
using System.Management;

internal sealed class WindowsWmiBootTimeSource : IWindowsBootTimeSource
{
    private static readonly TimeSpan DefaultQueryTimeout = TimeSpan.FromSeconds(5);

    private const string CimNamespace = @"\\.\root\CIMV2";
    private const string BootTimeQuery = "SELECT LastBootUpTime FROM Win32_OperatingSystem";

    /// <summary>
    /// Returns raw property values. Each element's type is checked only after the query finishes.
    /// </summary>
    private readonly Func<IReadOnlyList<object>> query;
    private readonly TimeSpan timeout;

    internal WindowsWmiBootTimeSource()
        : this(QueryLastBootTimes, DefaultQueryTimeout)
    {
    }

    internal WindowsWmiBootTimeSource(
        Func<IReadOnlyList<object>> query,
        TimeSpan timeout)
    {
        this.query = query ?? throw new ArgumentNullException(nameof(query));
        // Accepts only timeouts above zero and up to thirty seconds. Zero, negative or larger
        // values throw before any query runs.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeout),
                "The Windows boot-time query timeout must be between 0 and 30 seconds.");
        }

        this.timeout = timeout;
    }

    public DateTimeOffset ReadLastBootTimeUtc()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "The Windows boot-time source is Windows-only.");
        }

        var values = RunQueryWithHardTimeout();
        // An empty result, more than one value, or a value that is not a string (including null)
        // all end in the same InvalidOperationException.
        if (values.Count != 1 || values[0] is not string lastBootTimeProperty)
        {
            throw new InvalidOperationException(
                "Windows did not return exactly one boot timestamp.");
        }

        return ParseDmtfTimestamp(lastBootTimeProperty);
    }

    /// <summary>
    /// Converts a fixed-format CIM/DMTF offset timestamp without using ambient
    /// culture, local-time conversion, leap-second extension, or fuzzy parsing.
    /// </summary>
    internal static DateTimeOffset ParseDmtfTimestamp(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The expected layout is fourteen date and time digits, a dot, six microsecond digits, a
        // sign and three offset digits, 25 characters in all.
        if (value.Length != 25 ||
            value[14] != '.' ||
            (value[21] != '+' && value[21] != '-'))
        {
            throw new FormatException("Windows returned an invalid boot timestamp.");
        }

        // Every position except the dot and the sign must be an ASCII digit. This means
        // ParseDecimal with NumberStyles.None never meets signs, spaces or other digit sets.
        for (var index = 0; index < value.Length; index++)
        {
            if (index is 14 or 21)
            {
                continue;
            }

            var character = value[index];
            if (character is < '0' or > '9')
            {
                throw new FormatException("Windows returned an invalid boot timestamp.");
            }
        }

        // Range, format and overflow failures from the parsed fields are all rethrown as one
        // FormatException with the same message, keeping the original as the inner exception.
        try
        {
            var year = ParseDecimal(value.AsSpan(0, 4));
            var month = ParseDecimal(value.AsSpan(4, 2));
            var day = ParseDecimal(value.AsSpan(6, 2));
            var hour = ParseDecimal(value.AsSpan(8, 2));
            var minute = ParseDecimal(value.AsSpan(10, 2));
            var second = ParseDecimal(value.AsSpan(12, 2));
            var microsecond = ParseDecimal(value.AsSpan(15, 6));
            var offsetMinutes = ParseDecimal(value.AsSpan(22, 3));
            // 840 minutes is fourteen hours, and larger offsets are rejected here.
            if (offsetMinutes > 840)
            {
                throw new FormatException("Windows returned an invalid boot timestamp offset.");
            }

            // A month of 13 or a day past the month's end makes DateTime throw
            // ArgumentOutOfRangeException, which is caught below. Microseconds become ticks at ten
            // per microsecond, so 123456 adds 1,234,560 ticks.
            var local = new DateTime(
                year,
                month,
                day,
                hour,
                minute,
                second,
                DateTimeKind.Unspecified).AddTicks(checked(microsecond * 10L));
            // The sign character sets the offset's direction. For example, a local 08:30 with
            // "+060" becomes 07:30 UTC.
            var offset = TimeSpan.FromMinutes(
                value[21] == '-' ? -offsetMinutes : offsetMinutes);
            return new DateTimeOffset(local, offset).ToUniversalTime();
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new FormatException(
                "Windows returned an invalid boot timestamp.",
                exception);
        }
        catch (FormatException exception)
        {
            throw new FormatException(
                "Windows returned an invalid boot timestamp.",
                exception);
        }
        catch (OverflowException exception)
        {
            throw new FormatException(
                "Windows returned an invalid boot timestamp.",
                exception);
        }
    }

    private static int ParseDecimal(ReadOnlySpan<char> value) =>
        int.Parse(
            value,
            NumberStyles.None,
            CultureInfo.InvariantCulture);

    private IReadOnlyList<object> RunQueryWithHardTimeout()
    {
        var completion = new TaskCompletionSource<IReadOnlyList<object>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The query runs on its own thread so the caller can stop waiting. On timeout the thread
        // keeps running, and IsBackground stops it from keeping the process alive at exit.
        var thread = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(query());
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = "SylaNor Windows boot-time query",
        };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();

        // WaitAny returns -1 when the deadline passes before the query completes.
        if (Task.WaitAny(new Task[] { completion.Task }, timeout) < 0)
        {
            throw new TimeoutException(
                "The Windows boot-time query exceeded its deadline.");
        }

        // GetResult rethrows the query's own exception rather than wrapping it in an
        // AggregateException.
        return completion.Task.GetAwaiter().GetResult();
    }

    private static IReadOnlyList<object> QueryLastBootTimes()
    {
        // Both the connection and the enumeration carry the five-second default timeout, whatever
        // deadline the caller configured.
        var connectionOptions = new ConnectionOptions
        {
            EnablePrivileges = false,
            Impersonation = ImpersonationLevel.Impersonate,
            Timeout = DefaultQueryTimeout,
        };
        var scope = new ManagementScope(CimNamespace, connectionOptions);
        scope.Connect();

        using var searcher = new ManagementObjectSearcher(
            scope,
            new ObjectQuery(BootTimeQuery),
            new EnumerationOptions
            {
                BlockSize = 1,
                ReturnImmediately = false,
                Rewindable = false,
                Timeout = DefaultQueryTimeout,
            });
        using var collection = searcher.Get();

        var values = new List<object>();
        // Each instance is disposed right after its property is read. A null value is still added
        // and is then rejected by the string check in ReadLastBootTimeUtc.
        foreach (ManagementObject instance in collection)
        {
            using (instance)
            {
                values.Add(instance.Properties["LastBootUpTime"]?.Value!);
            }
        }

        return values;
    }
}
