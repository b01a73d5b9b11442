namespace BrinoRen.Unattended;

/// <summary>
/// Moves an earlier install's unattended setup into the current layout. No earlier layout exists
/// for this build (see <see cref="Legacy"/>), so both entry points find nothing to move.
/// </summary>
internal static class LegacyMigration
{
    /// <summary>Adopts an earlier install's secret into the store folder before the store opens it.</summary>
    public static void Run(string storeDirectory)
    {
    }

    /// <summary>The migrate command: moves what it finds and says what it did.</summary>
    public static string Migrate() => "No earlier unattended setup was found: there is nothing to migrate.";
}
