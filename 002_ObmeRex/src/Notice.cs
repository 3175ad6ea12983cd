/// <summary>
/// Holds one notice's id, time, title, text and read flag.
/// </summary>
public class Notice { public string id { get; set; } public string time { get; set; } public string title { get; set; } public string text { get; set; } public bool read { get; set; } }
