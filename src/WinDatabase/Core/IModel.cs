/*
 * Contract for stored models: each exposes a read-write long Id.
 */
namespace WinDatabase.Core {
	public interface IModel {
		long Id { get; set; }
	}
}
