// .NET Framework 4.8 lacks these BCL members that the service code calls and Polyfill does not supply.
using System.Data.Common;
using System.Net;

namespace IxnoLia.PrintService;

internal static class Net48Compat
{
    extension(ValueTask)
    {
        // Wraps the value in an already completed ValueTask without allocating a Task.
        public static ValueTask<T> FromResult<T>(T result) => new(result);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(Path)
    {
        // On systems that separate paths with a slash, only a leading slash qualifies; elsewhere a
        // drive path such as C:\x or C:/x, or a UNC path starting with two backslashes, qualifies,
        // while C:x or \x does not.
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal);
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value, int startIndex, int count)
        {
            // Writes count elements starting at startIndex; a count of 0 leaves the array
            // unchanged.
            for (var i = startIndex; i < startIndex + count; i++) array[i] = value;
        }
    }

    extension(HttpStatusCode)
    {
        // 429 is the HTTP Too Many Requests status code.
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new System.Text.StringBuilder();
        var start = 0;
        // Each match appends the text before it plus newValue, then the search resumes after the
        // match, so inserted text is never rescanned; the tail after the last match is appended at
        // the end. Example: "aXbx" with "x" to "-" under OrdinalIgnoreCase gives "a-b-".
        for (int index; (index = value.IndexOf(oldValue, start, comparison)) >= 0; start = index + oldValue.Length)
            result.Append(value, start, index - start).Append(newValue);
        return result.Append(value, start, value.Length - start).ToString();
    }

    /// <summary>
    /// Runs synchronously: the token is checked once before BeginTransaction, and the result is
    /// wrapped in a completed ValueTask.
    /// </summary>
    public static ValueTask<DbTransaction> BeginTransactionAsync(this DbConnection connection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return new(connection.BeginTransaction());
    }

    public static Task CommitAsync(this DbTransaction transaction, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return Task.CompletedTask;
    }

    public static Task RollbackAsync(this DbTransaction transaction, CancellationToken cancellationToken)
    {
        // Unlike the commit path, the token is not checked here, so a cancelled caller still rolls
        // back.
        transaction.Rollback();
        return Task.CompletedTask;
    }
}
