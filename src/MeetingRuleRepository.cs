/*
 * Stores meeting rules, each with a kind, a match value, a title, an action and an optional
 * project id. Save keeps at most one rule per kind and value, matched case-insensitively, by
 * deleting any other rule that has them before writing by id. All returns every rule sorted by
 * title then value, and Delete removes one rule by id.
 */
namespace TaskbarTimesheet.Data.Repositories {
  using Microsoft.Data.Sqlite;
  using TaskbarTimesheet.Core.Model;

  public sealed class MeetingRuleRepository(Database database) {
    public IReadOnlyList<MeetingRule> All() {
      return database.Read(connection => {
        using var command = SqlValues.Command(
          connection,
          null,
          "SELECT id, kind, value, title, action, project_id FROM meeting_rules ORDER BY title, value;");
        using var reader = command.ExecuteReader();
        var result = new List<MeetingRule>();

        while (reader.Read()) {
          result.Add(new MeetingRule(
            SqlValues.Id(reader, 0),
            SqlValues.Enum<MeetingRuleKind>(reader, 1),
            reader.GetString(2),
            reader.GetString(3),
            SqlValues.Enum<MeetingAction>(reader, 4),
            SqlValues.OptionalId(reader, 5)));
        }

        return result;
      });
    }

    public void Save(MeetingRule rule) {
      ArgumentNullException.ThrowIfNull(rule);
      // Both statements run in the one transaction, so the removal of clashing rules and the write
      // of the new one happen together.
      database.Write((connection, transaction) => {
        // Excluding the rule's own id lets a rule be saved again unchanged without deleting
        // itself; for example "Standup" would replace a different rule of the same kind holding
        // "standup".
        using var replaced = SqlValues.Command(
          connection,
          transaction,
          "DELETE FROM meeting_rules WHERE kind = @kind AND lower(value) = lower(@value) AND id <> @id;",
          ("@kind", rule.Kind.ToString()),
          ("@value", rule.Value),
          ("@id", SqlValues.ToDb(rule.Id)));
        replaced.ExecuteNonQuery();

        using var save = SqlValues.Command(
          connection,
          transaction,
          "INSERT INTO meeting_rules (id, kind, value, title, action, project_id) VALUES (@id, @kind, @value, @title, @action, @project) " +
          "ON CONFLICT (id) DO UPDATE SET kind = excluded.kind, value = excluded.value, title = excluded.title, action = excluded.action, project_id = excluded.project_id;",
          ("@id", SqlValues.ToDb(rule.Id)),
          ("@kind", rule.Kind.ToString()),
          ("@value", rule.Value),
          ("@title", rule.Title),
          ("@action", rule.Action.ToString()),
          ("@project", SqlValues.ToDb(rule.ProjectId)));
        save.ExecuteNonQuery();
      });
    }

    public void Delete(Guid id) {
      database.Write((connection, transaction) => {
        // An id with no matching row deletes nothing and raises no error.
        using var command = SqlValues.Command(connection, transaction, "DELETE FROM meeting_rules WHERE id = @id;", ("@id", SqlValues.ToDb(id)));
        command.ExecuteNonQuery();
      });
    }
  }
}
