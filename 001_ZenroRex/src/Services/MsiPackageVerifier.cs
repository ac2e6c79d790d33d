/*
 * Checks an MSI file's identity by opening its database read-only with msi.dll and reading single
 * rows from the Property table. Verify opens the database, compares fixed properties in turn and
 * requires ProductCode to parse as a GUID. Each read goes through ReadProperty, which runs a
 * parameterised query and reads the value with a measure-then-copy pair of calls. Every Windows
 * Installer failure, missing property or mismatch becomes an InvalidDataException, and non-Windows
 * systems get a PlatformNotSupportedException.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZenroRex.Services;

/// <summary>
/// Reads identity properties from an MSI file. The verifier opens the file with Windows Installer
/// read-only, performs no install action, and checks that the package matches the expected
/// name, manufacturer and version metadata.
/// </summary>
internal static class MsiPackageVerifier
{
    private const uint ErrorSuccess = 0;
    private const uint ErrorMoreData = 234;
    private const uint ErrorNoMoreItems = 259;
    /// <summary>
    /// Unlike the other expected values, the upgrade code is fixed here rather than passed in by
    /// the caller.
    /// </summary>
    private const string ExpectedUpgradeCode = "{C7A16869-DF1A-4ABB-8872-8F09B0BB73C2}";

    public static void Verify(
        string filePath,
        string expectedProductName,
        string expectedManufacturer,
        string expectedReleaseVersion,
        string expectedMsiVersion)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("MSI package verification requires Windows.");
        }

        // A zero persist argument opens the database read-only; the handle is closed in the
        // finally below whichever check throws.
        var result = MsiOpenDatabase(filePath, IntPtr.Zero, out var database);
        ThrowIfFailed(result, "open the MSI database");
        try
        {
            // Comparisons are ordinal and case-sensitive, and the first mismatch stops the run, so
            // the message names only that property.
            VerifyProperty(database, "ProductName", expectedProductName);
            VerifyProperty(database, "Manufacturer", expectedManufacturer);
            VerifyProperty(database, "ProductVersion", expectedMsiVersion);
            VerifyProperty(database, "UpgradeCode", ExpectedUpgradeCode);
            VerifyProperty(database, "NORVERIO_RELEASE_VERSION", expectedReleaseVersion);
            VerifyProperty(database, "NORVERIO_PACKAGE_ARCHITECTURE", "x64");

            // ProductCode is compared with no expected value, only required to be a GUID.
            var productCode = ReadProperty(database, "ProductCode");
            if (!Guid.TryParse(productCode, out _))
            {
                throw new InvalidDataException($"MSI ProductCode '{productCode}' is not a GUID.");
            }
        }
        finally
        {
            MsiCloseHandle(database);
        }
    }

    private static void VerifyProperty(uint database, string name, string expectedValue)
    {
        var actual = ReadProperty(database, name);
        if (!string.Equals(actual, expectedValue, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"MSI property {name} was '{actual}', expected '{expectedValue}'.");
        }
    }

    private static string ReadProperty(uint database, string name)
    {
        // The ? placeholder is filled from the record bound below, so the property name never
        // becomes part of the SQL text.
        var result = MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out var view);
        ThrowIfFailed(result, $"query MSI property {name}");
        try
        {
            // This one-field record only carries the parameter; it is closed once the query has
            // run, before the row is fetched.
            var query = MsiCreateRecord(1);
            if (query == 0)
            {
                throw new InvalidDataException("Windows Installer could not allocate a query record.");
            }

            try
            {
                var set = MsiRecordSetString(query, 1, name);
                ThrowIfFailed(set, $"bind MSI property {name}");
                result = MsiViewExecute(view, query);
                ThrowIfFailed(result, $"execute MSI property query for {name}");
            }
            finally
            {
                MsiCloseHandle(query);
            }

            result = MsiViewFetch(view, out var record);
            // No row means the package lacks the property, which is reported as missing rather
            // than as a generic failure.
            if (result == ErrorNoMoreItems)
            {
                throw new InvalidDataException($"MSI property {name} is missing.");
            }
            ThrowIfFailed(result, $"fetch MSI property {name}");

            try
            {
                uint length = 0;
                // With a null buffer this call only measures, setting length to the character
                // count without the terminator and returning success or more-data.
                result = MsiRecordGetString(record, 1, null, ref length);
                if (result is not ErrorSuccess and not ErrorMoreData)
                {
                    ThrowIfFailed(result, $"measure MSI property {name}");
                }

                // One extra slot holds the terminator: a value of "x64" measures 3, giving
                // capacity 4, which is then passed as the buffer size; checked throws on a length
                // too large for int.
                var buffer = new StringBuilder(checked((int)length + 1));
                length = (uint)buffer.Capacity;
                ThrowIfFailed(MsiRecordGetString(record, 1, buffer, ref length), $"read MSI property {name}");
                return buffer.ToString();
            }
            finally
            {
                MsiCloseHandle(record);
            }
        }
        finally
        {
            // The view is closed before its handle is released, and both run even when binding,
            // execution or fetch threw.
            MsiViewClose(view);
            MsiCloseHandle(view);
        }
    }

    /// <summary>
    /// Any non-zero code, including more-data and no-more-items, becomes an exception naming the
    /// step and the raw code.
    /// </summary>
    private static void ThrowIfFailed(uint result, string operation)
    {
        if (result != ErrorSuccess)
        {
            throw new InvalidDataException($"Windows Installer could not {operation} (error {result}).");
        }
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out uint database);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);

    [DllImport("msi.dll")]
    private static extern uint MsiCreateRecord(uint parameterCount);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(uint record, uint field, string value);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(uint view, uint record);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(uint view, out uint record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder? value, ref uint valueLength);

    [DllImport("msi.dll")]
    private static extern uint MsiViewClose(uint view);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(uint handle);
}
