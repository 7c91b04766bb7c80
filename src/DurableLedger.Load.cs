namespace SylaNor.ResponseService;

public sealed partial class DurableLedger
{
    private void LoadAndVerify() => throw new NotImplementedException("issue 3");
}
