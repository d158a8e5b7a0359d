namespace CylaRex.Services;

/// <summary>
/// Adds the current anonymous ID token to every database request as the "auth" query parameter.
/// A request goes out without it when signing in fails.
/// </summary>
public sealed class FirebaseAuthHandler : DelegatingHandler
{
    public FirebaseAuthHandler() : base(new HttpClientHandler()) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await FirebaseAuthService.Instance.GetIdTokenAsync();
        if (!string.IsNullOrEmpty(token) && request.RequestUri is { } uri)
        {
            var sep = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
            request.RequestUri = new Uri(uri.AbsoluteUri + sep + "auth=" + Uri.EscapeDataString(token));
        }
        return await base.SendAsync(request, cancellationToken);
    }
}
