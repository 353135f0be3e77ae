/*
 * Reads MSTag collections, either all of them or filtered by an integer mod. It also writes tags
 * back for a given channel and mod, with a remove flag.
 */
using System.Collections.Generic;
using JalvaRel.Data.CommonDataModel;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public interface IMSTagSource
	{
		bool CanLoad();

		TagCgannel[] GetTagChannels(int mod);

		IEnumerable<MSTag> GetAllTags();

		IEnumerable<MSTag> GetTags(int mod);

		void SetTags(IEnumerable<MSTag> tag, int channel, int mod, bool remove);
	}
}
