namespace SylaNor.ResponseService;

/// <summary>
/// R1 is the class whose previews are verified before approval.
/// </summary>
public enum RiskClass { R0, R1 }
