namespace DaldaDor.Monitor;

/// <summary>Monitor status as a health level.</summary>
public enum HealthStatus { Good, Fair, Poor, InternetDown, Offline }

/// <summary>The range of monitor history shown.</summary>
public enum MonitorHistoryRange { Hour, Day, Week, Month }
