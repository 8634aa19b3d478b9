/*
 * Keeps a local table of meetings in step with a supplied list and records per-meeting answers and
 * planned projects. Store treats its list as the complete set for meetings starting in a time
 * window, while Answer and Plan change single meetings by id. Between reads back meetings that
 * overlap a window, joined with any plan row. Every change runs inside a callback given a
 * connection and a transaction by Database.Write.
 */
namespace TaskbarTimesheet.Data.Repositories {
  using Microsoft.Data.Sqlite;
  using TaskbarTimesheet.Core.Model;

  public sealed class MeetingRepository(Database database) {
    /// <summary>
    /// Meetings in the list are upserted even if they start outside [from, to), but only rows
    /// starting inside that range can be deleted.
    /// </summary>
    public void Store(DateTimeOffset from, DateTimeOffset to, IReadOnlyList<Meeting> meetings) {
      ArgumentNullException.ThrowIfNull(meetings);

      database.Write(
        (connection, transaction) => {
          // Ordinal comparison, so ids differing only in case count as different meetings.
          var seen = meetings.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
          var gone = new List<string>();

          using var existing = SqlValues.Command(
            connection,
            transaction,
            "SELECT id FROM meetings WHERE start_at >= @from AND start_at < @to;",
            ("@from", SqlValues.ToDb(from)),
            ("@to", SqlValues.ToDb(to)));

          // All stale ids are collected and the reader is closed before any delete runs on the
          // same table.
          using (var reader = existing.ExecuteReader()) {
            while (reader.Read()) {
              if (!seen.Contains(reader.GetString(0))) {
                gone.Add(reader.GetString(0));
              }
            }
          }

          foreach (var id in gone) {
            using var delete = SqlValues.Command(
              connection,
              transaction,
              "DELETE FROM meetings WHERE id = @id;",
              ("@id", id));

            delete.ExecuteNonQuery();
          }

          // With duplicate ids in the list, each is upserted in turn, so the last one's values end
          // up stored.
          foreach (var meeting in meetings) {
            // The WHERE on the update skips rows whose values already match; IS NOT treats two
            // null series ids as equal, where <> would not.
            using var upsert = SqlValues.Command(
              connection,
              transaction,
              "INSERT INTO meetings (id, start_at, end_at, subject, series_id) " +
              "VALUES (@id, @start, @end, @subject, @series) " +
              "ON CONFLICT (id) DO UPDATE SET start_at = excluded.start_at, end_at = excluded.end_at, " +
              "subject = excluded.subject, series_id = excluded.series_id " +
              "WHERE meetings.start_at <> excluded.start_at OR meetings.end_at <> excluded.end_at OR " +
              "meetings.subject <> excluded.subject OR meetings.series_id IS NOT excluded.series_id;",
              ("@id", meeting.Id),
              ("@start", SqlValues.ToDb(meeting.Start)),
              ("@end", SqlValues.ToDb(meeting.End)),
              ("@subject", meeting.Subject),
              ("@series", SqlValues.ToDb(meeting.SeriesId)));

            upsert.ExecuteNonQuery();
          }
        });
    }

    /// <summary>
    /// Stores the enum name as text, or clears the answer when answer is null; an unknown id
    /// changes no row.
    /// </summary>
    public void Answer(string id, MeetingAnswer? answer) {
      database.Write(
        (connection, transaction) => {
          using var command = SqlValues.Command(
            connection,
            transaction,
            "UPDATE meetings SET answer = @answer WHERE id = @id;",
            ("@id", id),
            ("@answer", SqlValues.ToDb(answer?.ToString())));

          command.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// A project id inserts or replaces the plan row, leaving an equal one untouched; null removes
    /// any plan for the meeting.
    /// </summary>
    public void Plan(string id, Guid? projectId) {
      database.Write(
        (connection, transaction) => {
          using var command = projectId is {} planned
            ? SqlValues.Command(
              connection,
              transaction,
              "INSERT INTO meeting_plans (meeting_id, project_id) VALUES (@id, @project) " +
              "ON CONFLICT (meeting_id) DO UPDATE SET project_id = excluded.project_id WHERE meeting_plans.project_id <> excluded.project_id;",
              ("@id", id),
              ("@project", SqlValues.ToDb(planned)))
            : SqlValues.Command(
              connection,
              transaction,
              "DELETE FROM meeting_plans WHERE meeting_id = @id;",
              ("@id", id));

          command.ExecuteNonQuery();
        });
    }

    public IReadOnlyList<Meeting> Between(DateTimeOffset from, DateTimeOffset to) {
      // Overlap test rather than start-in-window: a 09:30–10:30 meeting is returned for a
      // 10:00–11:00 window, since 09:30 < 11:00 and 10:30 > 10:00.
      return database.Read(connection => {
        using var command = SqlValues.Command(
          connection,
          null,
          "SELECT m.id, m.start_at, m.end_at, m.subject, m.series_id, m.answer, p.project_id " +
          "FROM meetings m LEFT JOIN meeting_plans p ON p.meeting_id = m.id " +
          "WHERE m.start_at < @to AND m.end_at > @from ORDER BY m.start_at, m.id;",
          ("@from", SqlValues.ToDb(from)),
          ("@to", SqlValues.ToDb(to)));

        using var reader = command.ExecuteReader();
        var result = new List<Meeting>();

        while (reader.Read()) {
          var answer = SqlValues.OptionalText(reader, 5);

          result.Add(new Meeting(reader.GetString(0), SqlValues.Instant(reader, 1), SqlValues.Instant(reader, 2), reader.GetString(3), SqlValues.OptionalText(reader, 4)) {
            Answer = answer is not null && Enum.TryParse<MeetingAnswer>(answer, out var parsed) ? parsed : null,
            Planned = SqlValues.OptionalId(reader, 6)});
        }

        return result;
      });
    }
  }
}
