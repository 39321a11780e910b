namespace RenriRia.Core.Xero;

/// <summary>A GET against the Xero accounting API for the connected tenant.</summary>
public interface IXeroApi
{
    /// <param name="endpoint">Relative to the accounting API root, e.g. <c>Invoices</c> or <c>Invoices/{id}</c>.</param>
    Task<XeroResponse> GetAsync(string endpoint, IReadOnlyDictionary<string, string>? query, CancellationToken ct = default);
}
