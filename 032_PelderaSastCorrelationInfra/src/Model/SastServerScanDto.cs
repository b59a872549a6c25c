/*
 * Plain property classes that make up one scan record, with no logic in any of them.
 * SastServerScanDto sits at the top and holds the project, status, scan type, timing, state,
 * engine and finish-status objects.
 */
using System;

namespace Peldera.SastCorrelationInfra.Model
{
    public class Project
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Link is typed as object, so it has no fixed shape. The same holds for the Link
        /// properties of ResultsStatistics and EngineServer.
        /// </summary>
        public object Link { get; set; }
    }

    public class Details
    {
        public string Stage { get; set; }
        public string Step { get; set; }
    }

    public class Status
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Details Details { get; set; }
    }

    public class ScanType
    {
        public int Id { get; set; }
        public string Value { get; set; }
    }

    public class DateAndTime
    {
        /// <summary>
        /// StartedOn and FinishedOn are not nullable, so they read DateTime.MinValue when never
        /// set. The engine times stay null instead, so only the engine pair can tell a missing
        /// value apart from a real one.
        /// </summary>
        public DateTime StartedOn { get; set; }
        public DateTime FinishedOn { get; set; }
        public DateTime? EngineStartedOn { get; set; }
        public DateTime? EngineFinishedOn { get; set; }
    }

    public class ResultsStatistics
    {
        public object Link { get; set; }
    }

    public class LanguageStateCollection
    {
        public int LanguageID { get; set; }
        public string LanguageName { get; set; }
        public string LanguageHash { get; set; }
        public DateTime StateCreationDate { get; set; }
    }

    public class ScanState
    {
        public string Path { get; set; }
        public string SourceId { get; set; }
        /// <summary>
        /// These counts are plain int, so an unset count reads 0, the same as a real zero.
        /// </summary>
        public int FilesCount { get; set; }
        public int LinesOfCode { get; set; }
        public int FailedLinesOfCode { get; set; }
        public string CxVersion { get; set; }
    }

    public class EngineServer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public object Link { get; set; }
    }

    public class FinishedScanStatus
    {
        public int Id { get; set; }
        public string Value { get; set; }
    }

    public class SastServerScanDto
    {
        public int Id { get; set; }
        public Project Project { get; set; }
        public Status Status { get; set; }
        public ScanType ScanType { get; set; }
        public string Comment { get; set; }
        public DateAndTime DateAndTime { get; set; }
        public ResultsStatistics ResultsStatistics { get; set; }
        public ScanState ScanState { get; set; }
        public string Owner { get; set; }
        public string Origin { get; set; }
        public string InitiatorName { get; set; }
        public int OwningTeamId { get; set; }
        public bool IsPublic { get; set; }
        public bool IsLocked { get; set; }
        public bool IsIncremental { get; set; }
        public int ScanRisk { get; set; }
        public int ScanRiskSeverity { get; set; }
        public EngineServer EngineServer { get; set; }
        public FinishedScanStatus FinishedScanStatus { get; set; }
        /// <summary>
        /// PartialScanReasons is typed as object with no fixed shape. The nested reference
        /// properties above are null until something assigns them.
        /// </summary>
        public object PartialScanReasons { get; set; }
    }
}
