/*
 * Declares view-model enums and small interfaces for URL launching, UI-thread dispatch and
 * power-state queries.
 */
using System;
using DaldaDor.Presentation;

namespace DaldaDor.ViewModels;

public enum AnalyzeState { Idle, Running, Done }

public interface IUrlLauncher { void Launch(string url); }
public interface IUiDispatcher { void Enqueue(Action action); }
public interface IMonitorEnvironment { bool IsAsleep { get; } bool IsBatterySaver { get; } }

/// <summary>
/// Holds StatusColour's three colours plus Neutral and Warning.
/// </summary>
public enum TrayState { Neutral, Green, Amber, Red, Warning }
