/*
 * Builds a ComplexReader for a device and attaches the same static register post-processor and
 * post-processor instances, so every reader created through CreateReader shares one set of
 * processor objects.
 */
using System.Collections.Generic;
using JalvaRel.Server.PostProcessors;

namespace JalvaRel.Server.DB
{
	public static class ComplexReaderHelper
	{
		public static ComplexReader CreateReader(this DeviceInfo device)
		{
			var reader = new ComplexReader(device);
			reader.RegisterPostProcessors.AddRange(registerPostProcessors);
			reader.PostProcessors.AddRange(postProcessors);
			return reader;
		}
		private static readonly IRegisterPostProcessor[] registerPostProcessors =
		{
			new DeviceConditionPostProcessor(),
			new BaseItemProcessor(),
		};
		private static readonly IPostProcessor[] postProcessors =
		{
			new F73PostProcessor(),
		};
	}
}
