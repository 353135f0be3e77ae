/*
 * Contract for a control that binds a GroupControlModel asynchronously, returning a Task.
 */
using System.Threading.Tasks;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public interface IGroupControl
	{
		Task BindModel(GroupControlModel model);

		
	}

	
}
