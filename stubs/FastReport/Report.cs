// Stand-in for the FastReport reporting library: the report type the configurator screen's interface
// names. The screen, and so report printing, is not part of this code.
namespace FastReport {
	public class Report { }
}
