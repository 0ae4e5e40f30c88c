/*
 * Carries an item's id, status text and message, plus an optional status date.
 */
using System;

namespace Syvivel.Plugin.CertificateManagers.Utils;

public class StatusLogResult
{
    public string ItemId { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }

    public DateTimeOffset? StatusDate { get; set; }
}
