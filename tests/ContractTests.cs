namespace SylaNor.ResponseService.Tests;

public sealed class ContractTests
{
}
