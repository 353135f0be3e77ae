/*
 * Builds a ComplexReader for a device and attaches two static processor arrays, so every reader
 * created here shares the same DeviceConditionPostProcessor, BaseItemProcessor and
 * F73PostProcessor instances.
 */
using JalvaRel.Server.PostProcessors;

namespace JalvaRel.Server
{
	public static class ComplexReaderHelper
	{
		private static readonly IRegisterPostProcessor[] registerPostProcessors = {
			new DeviceConditionPostProcessor(),
			new BaseItemProcessor(),
		};
		
		private static readonly IPostProcessor[] postProcessors = {
			new F73PostProcessor(),
		};
		
		public static ComplexReader CreateReader(this DB.DeviceInfo device)
		{
			var reader = new ComplexReader(device);
			reader.RegisterPostProcessors.AddRange(registerPostProcessors);
			reader.PostProcessors.AddRange(postProcessors);
			return reader;
		}
	}
}
