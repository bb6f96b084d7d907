/*
 * Runs one Engine per named sequence and relays the engines' events as the collector's own.
 * StartAsync computes a single backfill start and makes sure the data directory exists. It then
 * wires each engine's events and starts ExecuteAsync without awaiting it, so the engines run in
 * the background. All engines share one semaphore that bounds how many backfills run at once, and
 * DisposeAsync disposes the engines before that semaphore.
 */
using Microsoft.Extensions.Logging;
using Selravo.Collector.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Collector.Simulator;

public sealed class Plugin : CollectorPlugin
{
	private const string Component = "Simulator plugin";

	private readonly ILogger _logger;
	private readonly Settings _settings;
	private readonly string _dataPath;

	private List<Engine> _engines;

	private readonly SemaphoreSlim _backfillGate;

	private static readonly int MaxConcurrentBackfills = 48;

	public Plugin(ILogger logger, Settings settings, string dataPath)
		: base(logger, settings, dataPath)
	{
		_logger = logger;
		_settings = settings;
		_dataPath = dataPath;
		_engines = new List<Engine>();
		_backfillGate = new SemaphoreSlim(MaxConcurrentBackfills, MaxConcurrentBackfills);
	}

	public override event EventHandler<DataBufferedEventArgs>? DataBuffered;

	public override event EventHandler<TagsCreatedEventArgs>? TagsBuffered;

	public override event EventHandler<EventArgs>? Disconnected;

	public override async Task StartAsync(CancellationToken cancellationToken)
	{
		// Without sequences no engine is created, so DisposeAsync later only disposes the
		// semaphore.
		if (_settings.Sequences == null || _settings.Sequences.Count == 0)
		{
			_logger.LogCritical("{Component} '{Setting}' are not configured", Component, "Sequences");
			return;
		}

		// A null Backfill falls back to 30 days. With Backfill 7, the start is the current UTC
		// time minus 7 days, and every engine receives that same start.
		var backfillDays = _settings.Backfill ?? 30;
		var backfillStart = DateTime.UtcNow.AddDays(-backfillDays);

		var dataPath = _dataPath;
		if (!Directory.Exists(dataPath))
		{
			Directory.CreateDirectory(dataPath);
		}

		foreach (var (name, sequenceChain) in _settings.Sequences)
		{
			_logger.LogInformation("{Component} starting sequence '{Name}'", Component, name);
			var engine = new Engine(_logger, name, sequenceChain, backfillStart, dataPath, _backfillGate, backfillDays);
			engine.TagCreated += OnEngineTagCreated;
			engine.DataBuffered += OnEngineDataBuffered;
			_engines.Add(engine);
			_ = engine.ExecuteAsync(cancellationToken);
		}

		_logger.LogInformation("{Component} {Count} sequence(s) started, backfill from {Start:u}",
			Component, _engines.Count, backfillStart);
	}

	public override async ValueTask DisposeAsync()
	{
		foreach (var engine in _engines)
		{
			await engine.DisposeAsync();
		}
		_engines.Clear();
		_backfillGate.Dispose();
	}

	private void OnEngineTagCreated(object? sender, TagsCreatedEventArgs e)
	{
		// The engine stays the sender here, whereas DataBuffered reports the plugin itself as
		// sender.
		TagsBuffered?.Invoke(sender, e);
	}

	private void OnEngineDataBuffered(object? sender, DataBufferedEventArgs e)
	{
		DataBuffered?.Invoke(this, e);
	}
}
