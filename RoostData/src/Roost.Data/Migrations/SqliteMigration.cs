/*
 * Record holding a migration's version number, name and SQL text.
 */
namespace Roost.Data.Migrations;

internal sealed record SqliteMigration(int Version, string Name, string Sql);
