// Stand-in for the type that StreamContext's state names with an obfuscated name: an empty type,
// nothing decoded.
namespace ae.a {
	public class n { }
}
