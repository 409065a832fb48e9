/*
 * Client for the gallery site's API, held by MainWindow; no member of it is called yet.
 */
namespace WelroTor;

public sealed class ApiClient
{
}
