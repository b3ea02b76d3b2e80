/// <summary>
/// Stand-in for the program's hidden-string table, which is not part of this source. It holds none
/// of the strings: every lookup throws KeyNotFoundException naming the id.
/// </summary>
public static class ResourceKeys {
    public static string GetString(int id) {
        throw new System.Collections.Generic.KeyNotFoundException("The string " + id + " is not in this stand-in.");
    }
}
