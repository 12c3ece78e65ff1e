namespace Oblatix.ManicTime.Server;

/// <summary>Answered to HTTP callers as 404.</summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>Answered to HTTP callers as 400.</summary>
public class OperationValidationException(string message) : Exception(message);

public class UserNotFoundException() : Exception("User not found.");
