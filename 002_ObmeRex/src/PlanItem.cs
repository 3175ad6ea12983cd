using System;

/// <summary>Planın bir taksiti.</summary>
public class PlanItem
{
    public string due { get; set; }           // yyyy-MM-dd
    public decimal amount { get; set; }
}
