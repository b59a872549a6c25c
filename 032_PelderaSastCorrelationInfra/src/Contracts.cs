/*
 * Plain data classes with public settable properties and no logic, describing a project and the
 * parts of a scan record: status with stage and step, type, timestamps, language state, source
 * state and engine server. They sit in the global namespace, outside Peldera.SastCorrelationInfra.
 */
#region Project

public class Project
{
    public int Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Typed as object, so a value of any shape can be stored here without conversion.
    /// </summary>
    public object Link { get; set; }

}

#endregion

#region Scan 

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
    public System.DateTime StartedOn { get; set; }

    public System.DateTime FinishedOn { get; set; }

    /// <summary>
    /// Only the engine times are nullable; an unset StartedOn or FinishedOn reads as
    /// DateTime.MinValue rather than null.
    /// </summary>
    public System.DateTime? EngineStartedOn { get; set; }

    public System.DateTime? EngineFinishedOn { get; set; }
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

    public System.DateTime StateCreationDate { get; set; }
}

public class ScanState
{
    public string Path { get; set; }

    public string SourceId { get; set; }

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


#endregion
