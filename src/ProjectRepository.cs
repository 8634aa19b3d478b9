/*
 * Reads and writes projects and their ordered key/value fields through the shared Database's Read
 * and Write callbacks. All loads every field row into a per-project dictionary first, then reads
 * the projects and gives each its list, or an empty list when it has none. Save upserts the
 * project row and then rewrites its fields from scratch. When the project is the default, Save
 * first clears the flag on every other project. Delete moves or detaches dependent rows before
 * removing the project, all in one write.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

public sealed class ProjectRepository
{
    private readonly Database _database;

    public ProjectRepository(Database database)
    {
        _database = database;
    }

    /// <summary>
    /// Column positions here fix the indices that All reads. Ties in sort_order fall back to name.
    /// </summary>
    private const string SelectProjects =
        "SELECT id, name, color, is_default, archived, show_in_tray FROM projects ORDER BY sort_order, name;";

    public IReadOnlyList<Project> All() =>
        _database.Read(connection =>
        {
            // The field query runs to completion, and its reader is disposed, before the project
            // query starts, so only one reader is open on the connection at a time.
            var fieldsByProject = AllFields(connection);
            var projects = new List<Project>();
            using var command = SqlValues.Command(connection, null, SelectProjects);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var id = SqlValues.Id(reader, 0);
                // A project with no field rows gets a fresh empty list rather than null.
                projects.Add(new Project(
                    id,
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetBoolean(3),
                    reader.GetBoolean(4),
                    reader.GetBoolean(5),
                    fieldsByProject.TryGetValue(id, out var fields) ? fields : new List<ProjectField>()));
            }

            return projects;
        });

    /// <remarks>
    /// Segments move to <paramref name="moveTo"/>, amounts and away resolutions lose their
    /// project, and the project goes — all within one <see cref="Database.Write"/>.
    /// </remarks>
    public void Delete(Guid id, Guid moveTo)
    {
        _database.Write((connection, transaction) =>
        {
            // Dependent rows are handled before the DELETE so that no segment, amount or away
            // resolution still points at the removed id when it goes. Segments are reassigned,
            // while amounts and resolutions are left without a project.
            var statements = new[]
            {
                "UPDATE segments SET project_id = @to WHERE project_id = @id;",
                "UPDATE amount_entries SET project_id = NULL WHERE project_id = @id;",
                "UPDATE away_resolutions SET project_id = NULL WHERE project_id = @id;",
                "DELETE FROM projects WHERE id = @id;",
            };

            foreach (var statement in statements)
            {
                // Every statement gets both parameters, but only the segments update refers to
                // @to.
                using var command = SqlValues.Command(connection, transaction, statement,
                    ("@id", SqlValues.ToDb(id)),
                    ("@to", SqlValues.ToDb(moveTo)));
                command.ExecuteNonQuery();
            }
        });
    }

    public void Save(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);

        _database.Write((connection, transaction) =>
        {
            // Clearing is_default on every other row first means the upsert below leaves this
            // project as the only default.
            if (project.IsDefault)
            {
                using var clear = SqlValues.Command(connection, transaction,
                    "UPDATE projects SET is_default = 0 WHERE id <> @id;",
                    ("@id", SqlValues.ToDb(project.Id)));
                clear.ExecuteNonQuery();
            }

            // A new row is placed one past the current highest sort_order, for example 5 when the
            // maximum is 4, or 1 in an empty table. sort_order is absent from the update list, so
            // an existing project keeps its place.
            using var upsert = SqlValues.Command(connection, transaction,
                """
                INSERT INTO projects (id, name, color, is_default, archived, show_in_tray, sort_order)
                VALUES (@id, @name, @color, @is_default, @archived, @show_in_tray,
                        (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM projects))
                ON CONFLICT (id) DO UPDATE SET
                    name = excluded.name,
                    color = excluded.color,
                    is_default = excluded.is_default,
                    archived = excluded.archived,
                    show_in_tray = excluded.show_in_tray;
                """,
                ("@id", SqlValues.ToDb(project.Id)),
                ("@name", project.Name),
                ("@color", project.Color),
                ("@is_default", project.IsDefault),
                ("@archived", project.Archived),
                ("@show_in_tray", project.ShowInTray));
            upsert.ExecuteNonQuery();

            // Fields are replaced wholesale rather than merged. An empty Fields list therefore
            // leaves the project with no field rows.
            using var clearFields = SqlValues.Command(connection, transaction,
                "DELETE FROM project_fields WHERE project_id = @id;",
                ("@id", SqlValues.ToDb(project.Id)));
            clearFields.ExecuteNonQuery();

            for (var i = 0; i < project.Fields.Count; i++)
            {
                var field = project.Fields[i];
                // Position is the list index, 0 to n-1, which AllFields sorts on to rebuild the
                // same order.
                using var insert = SqlValues.Command(connection, transaction,
                    "INSERT INTO project_fields (project_id, position, key, value) VALUES (@id, @position, @key, @value);",
                    ("@id", SqlValues.ToDb(project.Id)),
                    ("@position", i),
                    ("@key", field.Key),
                    ("@value", field.Value));
                insert.ExecuteNonQuery();
            }
        });
    }

    /// <summary>Every project's fields, projects without any simply absent.</summary>
    private static Dictionary<Guid, List<ProjectField>> AllFields(SqliteConnection connection)
    {
        // Sorting by project_id and then position groups each project's rows and keeps them in
        // saved order.
        const string sql = "SELECT project_id, key, value FROM project_fields ORDER BY project_id, position;";
        var result = new Dictionary<Guid, List<ProjectField>>();
        using var command = SqlValues.Command(connection, null, sql);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var projectId = SqlValues.Id(reader, 0);
            // The first row seen for a project creates its list, so projects without fields never
            // appear as keys.
            if (!result.TryGetValue(projectId, out var fields))
            {
                fields = new List<ProjectField>();
                result[projectId] = fields;
            }

            fields.Add(new ProjectField(reader.GetString(1), reader.GetString(2)));
        }

        return result;
    }
}
