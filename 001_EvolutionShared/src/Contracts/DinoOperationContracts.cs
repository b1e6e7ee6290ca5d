/*
 * Shapes for timed dino operations. Starting one returns a nullable operation id, a status and a
 * countdown. The status request pairs a player id with that operation id and reads back the type,
 * status and remaining seconds.
 */
using Evolution.Shared.Enums;

namespace Evolution.Shared.Contracts;

public class DinoOperationResponse
{
    public bool Success { get; set; }
    public Guid? OperationId { get; set; }
    public DinoOperationStatus? Status { get; set; }
    public int CountdownSeconds { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class DinoOperationStatusRequest
{
    public Guid PlayerId { get; set; }
    public Guid OperationId { get; set; }
}

public class DinoOperationStatusResponse
{
    public bool Found { get; set; }
    public Guid OperationId { get; set; }
    public DinoOperationType? Type { get; set; }
    public DinoOperationStatus? Status { get; set; }
    public int CountdownSeconds { get; set; }
    public int RemainingSeconds { get; set; }
    public string Message { get; set; } = string.Empty;
}
