/*
 * Reads values from bnContrl.ini in the configured ixvilin folder through the Windows
 * GetPrivateProfileString function. ReadBenutzerdatenConnectionstring is a fixed lookup built on
 * GetValue. It runs only on Windows, since the functions are imported from kernel32.
 */
using System.Runtime.InteropServices;
using System.Text;
using norlaLio.ixvilin.Contracts;
using norlaLio.Config.Contracts;

namespace norlaLio.ixvilin;

public class BnControlIniReader : IBnControlIniReader
{
    private readonly IIxviLinConfiguration _ixviLinConfiguration;

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern long WritePrivateProfileString(string Section, string Key, string Value,
        string FilePath);

    /// <summary>
    /// CharSet.Unicode binds the wide-character entry point, so non-ASCII section names, keys and
    /// values pass through unchanged.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetPrivateProfileString(string Section, string Key, string Default,
        StringBuilder RetVal, int Size, string FilePath);

    public BnControlIniReader(IIxviLinConfiguration ixviLinConfiguration)
    {
        _ixviLinConfiguration = ixviLinConfiguration;
    }

    public string ReadBenutzerdatenConnectionstring()
    {
        // Section SQLConnect, key ALVEDORUser. Returns an empty string when the key or file is
        // missing.
        return GetValue("SQLConnect", "ALVEDORUser", string.Empty);
    }

    public string GetValue(string sektion, string key, string standardwert)
    {
        // The file path is the configured folder plus bnContrl.ini. A missing file or key yields
        // standardwert.
        return GetIniValue(sektion, key, standardwert, Path.Combine( _ixviLinConfiguration.Path, "bnContrl.ini"));
    }

    private string GetIniValue(string sektion, string key, string standardwert, string dateipfad)
    {
        // The API receives a buffer of 32767 characters and truncates longer values to fit. Its
        // returned character count is discarded, because the buffer text is the result.
        StringBuilder rueckgabe = new StringBuilder(32767);
        _ = GetPrivateProfileString(sektion, key, standardwert, rueckgabe, rueckgabe.Capacity, dateipfad);
        return rueckgabe.ToString();
    }
}
