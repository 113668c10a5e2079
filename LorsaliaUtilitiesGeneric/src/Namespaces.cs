// Namespaces that SessionChangeNotifier.cs imports but that hold nothing it uses.

namespace Lorsalia.Security.Encryption
{
}

namespace Lorsalia.Host.ComCommands
{
}
