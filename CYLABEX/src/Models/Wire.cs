namespace CYLABEX.Models;

// Bodies and answers of the LAN API (LocalApiServer / LocalApiClient).

/// <summary>POST api/login.</summary>
public sealed class LoginRequest
{
    public string Pin { get; set; } = "";
}

/// <summary>Answer of a PIN login: a session token and the user, or an error.</summary>
public sealed class LoginResponse
{
    public bool Success { get; set; }
    public string Token { get; set; } = "";
    /// <summary>Copy of the user without PIN data.</summary>
    public PosUser? User { get; set; }
    public string Error { get; set; } = "";
    /// <summary>Seconds until a locked-out source may try again; 0 when not locked.</summary>
    public int RetryAfterSeconds { get; set; }
}

/// <summary>POST api/logout.</summary>
public sealed class LogoutRequest
{
    public string Token { get; set; } = "";
}

/// <summary>POST api/users/pin: sets a user's PIN on behalf of the session's user.</summary>
public sealed class SetPinRequest
{
    public string Token { get; set; } = "";
    public int UserId { get; set; }
    public string NewPin { get; set; } = "";
    /// <summary>The user must change the new PIN at the next login.</summary>
    public bool MustChange { get; set; }
}

public sealed class SetPinResponse
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    /// <summary>Revision of the stored data after the change.</summary>
    public long Revision { get; set; }
}

/// <summary>POST api/couriers/paircode.</summary>
public sealed class CourierPairCodeRequest
{
    public string Token { get; set; } = "";
    public int CourierId { get; set; }
}

public sealed class CourierPairCodeResponse
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    /// <summary>The one-time code, shown once; only its hash is stored.</summary>
    public string Code { get; set; } = "";
    public DateTime? ExpiresUtc { get; set; }
}

/// <summary>GET api/revision, and the answer of a saved POST api/data.</summary>
public sealed class RevisionResponse
{
    public long Revision { get; set; }
}

/// <summary>POST api/data: the whole state, saved only if the stored revision is still ExpectedRevision.</summary>
public sealed class DataSaveRequest
{
    public long ExpectedRevision { get; set; }
    public AppData? Data { get; set; }
    /// <summary>Data format of the sending program; an outdated client is refused.</summary>
    public int ClientDataVersion { get; set; }
}

/// <summary>POST api/print: text to print on the server's printer for a role.</summary>
public sealed class PrintJobRequest
{
    /// <summary>"Cashier", "Kitchen" or "Bar".</summary>
    public string Role { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>The server clamps it to 1..5.</summary>
    public int Copies { get; set; } = 1;
}

/// <summary>State of a print job (POST api/print, GET api/print/{id}).</summary>
public sealed class PrintJobStatusResponse
{
    public string Id { get; set; } = "";
    /// <summary>"Queued", "Printing", then "Succeeded" or "Failed".</summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
}
