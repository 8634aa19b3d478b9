/*
 * Keeps per-project key/value tags, the grouping priority for each key/value pair, and stored tag
 * sets. The project_tags conflict target is (project_id, key), so a project holds one value per
 * key, and Set overwrites that value. Rename rewrites a matching pair across all projects and
 * carries its tag_orders row along in the same write. Set and Rename trim their inputs and return
 * without writing when the key or value is blank, while Remove trims only the key.
 */
using System;
using System.Collections.Generic;
using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

public sealed class ProjectTagRepository
{
    private readonly Database _database;

    public ProjectTagRepository(Database database)
    {
        _database = database;
    }

    public IReadOnlyList<ProjectTag> All() =>
        _database.Read(connection =>
        {
            // NOCASE ordering sorts keys and values alphabetically regardless of letter case.
            const string sql =
                "SELECT project_id, key, value FROM project_tags ORDER BY key COLLATE NOCASE, value COLLATE NOCASE;";
            using var command = SqlValues.Command(connection, null, sql);
            using var reader = command.ExecuteReader();

            var tags = new List<ProjectTag>();
            while (reader.Read())
            {
                tags.Add(new ProjectTag(SqlValues.Id(reader, 0), reader.GetString(1), reader.GetString(2)));
            }

            return tags;
        });

    /// <remarks>
    /// An existing key replaces its value.  Empty keys and values are ignored.
    /// </remarks>
    public void Set(IEnumerable<Guid> projects, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(projects);

        key = key.Trim();
        value = value.Trim();
        // Returning here skips the write entirely, so the projects sequence is never enumerated.
        if (key.Length == 0 || value.Length == 0)
        {
            return;
        }

        _database.Write((connection, transaction) =>
        {
            foreach (var project in projects)
            {
                // One statement runs per project id, all inside the same write callback.
                using var command = SqlValues.Command(connection, transaction,
                    """
                    INSERT INTO project_tags (project_id, key, value) VALUES (@project, @key, @value)
                    ON CONFLICT (project_id, key) DO UPDATE SET key = excluded.key, value = excluded.value;
                    """,
                    ("@project", SqlValues.ToDb(project)),
                    ("@key", key),
                    ("@value", value));
                command.ExecuteNonQuery();
            }
        });
    }

    /// <remarks>Projects without the key are left alone.</remarks>
    public void Remove(IEnumerable<Guid> projects, string key)
    {
        ArgumentNullException.ThrowIfNull(projects);

        _database.Write((connection, transaction) =>
        {
            foreach (var project in projects)
            {
                // The trimmed key must match the stored key exactly. If no row matches, the delete
                // affects nothing.
                using var command = SqlValues.Command(connection, transaction,
                    "DELETE FROM project_tags WHERE project_id = @project AND key = @key;",
                    ("@project", SqlValues.ToDb(project)),
                    ("@key", key.Trim()));
                command.ExecuteNonQuery();
            }
        });
    }

    /// <remarks>
    /// A project that already carries the target key keeps a single row for it.  A blank target
    /// tag changes nothing: use <see cref="Remove"/>.
    /// </remarks>
    public void Rename(TagRef from, TagRef to)
    {
        // Only the target is trimmed. The source pair is matched exactly as given.
        var key = to.Key.Trim();
        var value = to.Value.Trim();
        if (key.Length == 0 || value.Length == 0)
        {
            return;
        }

        _database.Write((connection, transaction) =>
        {
            // Rows must match both the old key and the old value, so other values of the same key
            // stay unchanged. With OR REPLACE, if a project already has a row for the target key,
            // that row is deleted and the renamed row takes its place. For example, a project
            // holding customer=B and client=A keeps only client=A after customer=B is renamed to
            // client=A.
            using (var command = SqlValues.Command(connection, transaction,
                "UPDATE OR REPLACE project_tags SET key = @key, value = @value WHERE key = @oldKey AND value = @oldValue;",
                ("@key", key),
                ("@value", value),
                ("@oldKey", from.Key),
                ("@oldValue", from.Value)))
            {
                command.ExecuteNonQuery();
            }

            // Migrate the grouping priority too.
            using var ranking = SqlValues.Command(connection, transaction,
                "UPDATE OR REPLACE tag_orders SET key = @key, value = @value WHERE key = @oldKey AND value = @oldValue;",
                ("@key", key),
                ("@value", value),
                ("@oldKey", from.Key),
                ("@oldValue", from.Value));
            ranking.ExecuteNonQuery();
        });
    }

    /// <summary>Every stored grouping priority.</summary>
    public IReadOnlyList<(TagRef Tag, TagOrder Order)> Orders() =>
        _database.Read(connection =>
        {
            // There is no ORDER BY, so callers get the rows in whatever order SQLite returns them.
            const string sql = "SELECT key, value, ord FROM tag_orders;";
            using var command = SqlValues.Command(connection, null, sql);
            using var reader = command.ExecuteReader();

            var orders = new List<(TagRef, TagOrder)>();
            while (reader.Read())
            {
                // ord holds the enum name that SetOrder writes with ToString.
                orders.Add((new TagRef(reader.GetString(0), reader.GetString(1)),
                    SqlValues.Enum<TagOrder>(reader, 2)));
            }

            return orders;
        });

    /// <remarks>
    /// Rows that do not decode as a set are skipped rather than guessed at.
    /// </remarks>
    public IReadOnlyList<TagSet> Sets() =>
        _database.Read(connection =>
        {
            const string sql = "SELECT tags FROM tag_sets;";
            using var command = SqlValues.Command(connection, null, sql);
            using var reader = command.ExecuteReader();

            var sets = new List<TagSet>();
            while (reader.Read())
            {
                var set = TagSet.Decode(reader.GetString(0));
                if (set is not null)
                {
                    sets.Add(set);
                }
            }

            return sets;
        });

    /// <remarks>
    /// Single-tag sets are not stored at all.
    /// </remarks>
    public void SaveSet(TagSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        if (set.IsSingle)
        {
            return;
        }

        // Persisting the set is delegated to TagChoices.Save, using this write's connection and
        // transaction.
        _database.Write((connection, transaction) => TagChoices.Save(connection, transaction, set));
    }

    public void SetOrder(TagRef tag, TagOrder order) =>
        _database.Write((connection, transaction) =>
        {
            // Setting an order again for the same key/value pair overwrites ord instead of adding
            // a second row.
            using var command = SqlValues.Command(connection, transaction,
                """
                INSERT INTO tag_orders (key, value, ord) VALUES (@key, @value, @ord)
                ON CONFLICT (key, value) DO UPDATE SET ord = excluded.ord;
                """,
                ("@key", tag.Key),
                ("@value", tag.Value),
                ("@ord", order.ToString()));
            command.ExecuteNonQuery();
        });
}
