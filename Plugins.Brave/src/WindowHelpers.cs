using Finkit.ManicTime.Common.Win32;

internal static class WindowHelpers
{
    public static bool IsProcessNamed(string? processName)
    {
        return string.Equals(processName, "braveshell", StringComparison.OrdinalIgnoreCase);
    }

    public static Uri? ParseUrl(string? addressBarValue)
    {
        if (addressBarValue is null)
        {
            return default;
        }

        Uri? uri;
        try
        {
            if (Uri.TryCreate(addressBarValue, UriKind.Absolute, out uri) && !string.IsNullOrEmpty(uri.Host))
            {
                return uri;
            }

            //Try https://
            if (addressBarValue.Contains(".com") || addressBarValue.Contains(".co") || addressBarValue.Contains(".ru"))
            {
                if (Uri.TryCreate("https://" + addressBarValue, UriKind.Absolute, out uri))
                {
                    return uri;
                }
            }
        }
        catch
        {
            return default;
        }

        return uri;
    }

    public static string? GetWindowText(IntPtr windowHandle)
    {
        var stringBuilder = new System.Text.StringBuilder(WindowsFunctions.GetWindowTextLength(windowHandle) + 1);

        if (WindowsFunctions.GetWindowText(windowHandle, stringBuilder, stringBuilder.Capacity) == 0)
        {
            return default;
        }

        return stringBuilder.ToString();
    }
}
