namespace Galsanor.Messaging {
}
