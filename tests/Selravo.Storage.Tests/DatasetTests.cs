/*
 * Each test creates a Dataset in a temporary folder of its own and writes time-value-quality
 * points to a tag. It then reads them back, either straight away or after disposing the Dataset
 * and opening the same folder again. The last test copies a block file under a wrong name and
 * catches the log messages the Dataset writes when it reopens.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Storage;
using Selravo.Storage.Domain;

namespace Selravo.Storage.Tests;

public sealed class DatasetTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "selravo-dataset-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Directory.Delete throws on a missing folder, so the check comes first.
        if (Directory.Exists(_path))
            Directory.Delete(_path, recursive: true);
    }

    [Fact]
    public async Task Points_written_to_a_tag_are_read_back_over_a_time_window()
    {
        var dataset = await Dataset.CreateAsync(_path, NullLoggerFactory.Instance);
        Assert.NotNull(dataset);
        var now = DateTime.UtcNow;
        // For example, at 14:37:25 the start is 14:27:00. The points then fall at 14:27, 14:28 and
        // 14:29, and the window runs from 14:27:30 to 14:30.
        var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc).AddMinutes(-10);

        var result = dataset.AddTVQs("Line1.Temperature",
            [new TVQ(start, 20.5), new TVQ(start.AddMinutes(1), 21.0), new TVQ(start.AddMinutes(2), 21.5, 0)]);
        var window = await dataset.GetTVQsAsync("Line1.Temperature", start.AddSeconds(30), start.AddMinutes(3));
        dataset.Dispose();

        Assert.Equal(3, result.Accepted);
        // The value in force at the window's start comes first, then the points inside it.
        Assert.Equal([start, start.AddMinutes(1), start.AddMinutes(2)], window.Select(p => p.Timestamp));
        Assert.Equal([20.5, 21.0, 21.5], window.Select(p => Convert.ToDouble(p.Value)));
        // Points created with two arguments get quality 192; the third point is given 0.
        Assert.Equal([192, 192, 0], window.Select(p => (int)p.Quality));
    }

    [Fact]
    public async Task A_restart_records_a_gap_marker_even_after_a_last_point_stamped_past_the_shutdown()
    {
        // A device clock a little ahead stamps the last point after the shutdown time.
        var now = DateTime.UtcNow;
        // For example, at 14:37:25 the start is 14:39:00, which is after the Dispose that follows.
        var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc).AddMinutes(2);
        var dataset = await Dataset.CreateAsync(_path, NullLoggerFactory.Instance);
        dataset!.AddTVQs("Line1.Pressure", [new TVQ(start, 3.5)]);
        dataset.Dispose();

        var reopened = await Dataset.CreateAsync(_path, NullLoggerFactory.Instance);
        // The window begins at the stored point, so it takes in the marker stamped after it.
        var window = await reopened!.GetTVQsAsync("Line1.Pressure", start, start.AddMinutes(1));
        reopened.Dispose();

        // The restart leaves a null point of quality 28 after the last stored value.
        var marker = Assert.Single(window, p => p.Quality == 28);
        Assert.Null(marker.Value);
        Assert.True(marker.Timestamp > start);
    }

    [Fact]
    public async Task A_block_whose_header_disagrees_with_its_name_is_refused_with_the_resource_message()
    {
        // At the top of this hour, so that the point and its block stay in one hour whenever the test runs.
        var now = DateTime.UtcNow;
        var dataset = await Dataset.CreateAsync(_path, NullLoggerFactory.Instance);
        // For example, at 14:37 this stamps the point 14:00:00.
        dataset!.AddTVQs("Pump.Speed", [new TVQ(now.Date.AddHours(now.Hour), 1450.0)]);
        dataset.Dispose();

        var dataPath = Path.Combine(_path, "data");
        // A single point gives exactly one block file.
        var block = Directory.GetFiles(dataPath, "*.data").Single();
        var name = Path.GetFileName(block).Split('.');
        // The part of the name before the first dot is the block's hour. The copy is named for one
        // hour earlier, while its header still carries the original hour.
        var hour = DateTime.ParseExact(name[0], "yyyy-MM-dd HH", null).AddHours(-1);
        File.Copy(block, Path.Combine(dataPath, $"{hour:yyyy-MM-dd HH}.{name[1]}.data"));

        var logs = new CapturingLoggerProvider();
        using var factory = LoggerFactory.Create(b => b.AddProvider(logs));
        (await Dataset.CreateAsync(_path, factory))!.Dispose();

        Assert.Contains(logs.Messages, m => m.Contains("has an invalid start") && m.Contains($"{hour:yyyy-MM-dd HH}"));
    }

    /// <summary>
    /// The provider hands itself out as the logger for every category, so all messages end up in
    /// one list.
    /// </summary>
    private sealed class CapturingLoggerProvider : ILoggerProvider, ILogger
    {
        public List<string> Messages { get; } = [];
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The lock guards the list in case log calls arrive from more than one thread.
            lock (Messages) Messages.Add(formatter(state, exception));
        }
        public void Dispose() { }
    }
}
