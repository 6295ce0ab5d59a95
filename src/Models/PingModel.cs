using Newtonsoft.Json;

namespace QuaraNo.Cms.Signals.Models;

/// <summary>
/// Message model sent for inly Ping message
/// </summary>
public class PingModel
{
    public virtual int? Ping { get; set; }

    public virtual int r { get; set; }

    public virtual DateTime dt { get; set; } = DateTime.Now;
}
