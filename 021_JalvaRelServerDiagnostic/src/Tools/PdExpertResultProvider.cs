using System;
using JalvaRel.IO;
using netExtensionLib.net4.Cache;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Chooses the provider type for diagnostic results. PdExpertDBResultProvider is the default.
    /// </summary>
    public static class PdExpertResultProvider
    {
        private static Type type = typeof(PdExpertDBResultProvider);

        //Статический кеш для результатов геттера
        private static MemoryCacheManader cache = new MemoryCacheManader(32, 20, 30);

        /// <summary>
        /// Изменить общую функцию извлечения результатов диагностики
        /// </summary>
        public static void ChangeProvider<T>()where T:IPdExpertResultProvider {
            // Affects later Init calls. The type needs a public parameterless constructor.
            type = typeof(T);
        }

        /// <summary>
        /// Only the default provider is cached, for five minutes, keyed by its type name. Any other
        /// type is created on every call. If the cache throws, a fresh instance is built. Returns
        /// null when creation fails.
        /// </summary>
        public static IPdExpertResultProvider Init() {
            try {
                if(type == typeof(PdExpertDBResultProvider)) {//SQL
                    //Получить закешированное извлечение для данного провайдера или исходя
                    //из параметров соединения, если кеширование было ключено
                    return cache.GetOrAddGet("PDEXPERTPROVIDER_" + type.ToString(), TimeSpan.FromMinutes(5), true, InitGeneric);
                }
                else    //Не SQL
                    return InitGeneric();
            } catch {
                //Извлечение произошло вне функционального контекста - вернуть провайдер данных принудительно
                return InitGeneric();
            }
        }

        private static IPdExpertResultProvider InitGeneric() {
            try {
                //тип, с его параметрами соединения - создать провайдер данных диагностики
                return System.Activator.CreateInstance(type) as IPdExpertResultProvider;
            } catch {
                return null;
            }
        }
    }
}
