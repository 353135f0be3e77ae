using System.Collections.Generic;
using DALNORIO.Data.Common;

//
//  23/03/2019: DALNORIO data package
//
namespace DALNORIO.Data
{
    public class DALNORIOStartupChannelInfo
    {
        public byte Channel { get; set; }
        public bool IsShort { get; set; }
    }

    public class DALNORIOStartup
    {
        //  измерения координаты
        public ushort cmpP { get; set; }
        public ushort cmpN { get; set; }

        //  измерения амплитуды: 0xЗонаОтсчета0xЗонаСигнала
        public ushort zone_cmpP { get; set; }
        public ushort zone_cmpN { get; set; }

        //  параметры избирательного усиления (селектора ДЗ)
        //  +0 +1 -0 -0  для излучателя РФМ-3
        //  +0 +1 -0 -1  для излучателя РФМ-2 и РВМ
        //  +0 +0 -1 -0  для излучателя ЗУУ
        //  +0 +0 -1 -1  для излучателя ЗУУ-50
        public byte zone_plus0 { get; set; }
        public byte zone_plus1 { get; set; }
        public byte zone_minus0 { get; set; }
        public byte zone_minus1 { get; set; }

        //  длительность излучаемого импульса
        //  также возможно программно выставить случайную последовательность +/- единичных периодов.
        public DALNORIOWfLen lengthRFM { get; set; }

        //  сдвиг положения приемного окна за пределы излучаемого импульса (м) при шаге сдвига равном 50 нс
        /// <summary>
        /// 20: (0.05мкс * 0.2м/мкс)
        /// </summary>
        public byte shift_pulse { get; set; }

        /// <summary>
        /// Derives shift_pulse from the pulse length code as (code + 1) * 20, so code 2 gives 60.
        /// The result fits a byte only for codes up to 11.
        /// </summary>
        public void SetShift()
        {
            shift_pulse = (byte)(((byte)lengthRFM + 1) * 20);
        }

        /// <summary>
        /// Each record adds 3.5098KB for 1024 samples
        /// </summary>
        public bool IsVaweformEnabled { get; set; }

        /// <summary>
        /// Starts empty, so channels can be added without a null check.
        /// </summary>
        public List<DALNORIOStartupChannelInfo> WaveformChannels { get; set; } = new List<DALNORIOStartupChannelInfo>();
    }
}
