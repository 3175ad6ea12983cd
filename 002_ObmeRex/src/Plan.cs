using System;
using System.Collections.Generic;

/// <summary>Taksitlendirme: hastanın borcunun taksitlere bölünmesi. Hasta silinince
/// planı da hastayla çöp kutusuna gider.</summary>
public class Plan
{
    public string id { get; set; }
    public string customerId { get; set; }
    public List<PlanItem> items { get; set; }
}
