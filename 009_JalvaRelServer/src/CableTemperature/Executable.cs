using System;

namespace CableTemperature
{
    /// <summary>
    /// В этом классе описаны все про кабель, а также его начальные условия(которые не зависят от времени)
    /// </summary>
    public sealed class InitialConditions
    {
        private double _f = 50;         //Частота
        private double _r1 = 0.0214;    //Радиус жилы снаружи
        private double _gammaCu = 5.81e7; //Проводимость меди
        private double _alfaCu = 0.0039; //Альфа меди
        private double _sg_Cu = 0.0012;  //Площадь сеченния меди
        private double _r2 = 0.0469;    //Радиус жилы изнутри
        private double _lymda_pe = 0.235;//Теплопроводность полиэтилена
        private double _r3 = 0.0489;    //Радиус оболочки снаружи
        private double _se_Cu = 95e-6;  //Площадь сечения экрана из меди
        private double _r4 = 0.0559;    //Радиус оболочки изнутри
        private double _lymda_Gr = 1;   //Теплопроводність ґрунту
        private double _l = 1.5;        //Глубина прокладки кабеля
        private double _t0 = 10;        //Начальная температура грунта на глубине l
        private CableConstruction _construction = CableConstruction.Plane;   //Конструкция прокладки
        /// <summary>
        /// Copies each value once. Later changes to the source object are not seen here.
        /// </summary>
        public InitialConditions(TotalInitialParameters conditions)
        {
            _alfaCu = conditions.AlfaCu;
            _construction = conditions.Construction;
            _f = conditions.F;
            _gammaCu = conditions.GammaCu;
            _l = conditions.L;
            _lymda_Gr = conditions.Lymda_Gr;
            _lymda_pe = conditions.Lymda_pe;
            _r1 = conditions.R1;
            _r2 = conditions.R2;
            _r3 = conditions.R3;
            _r4 = conditions.R4;
            _se_Cu = conditions.Se_Cu;
            _sg_Cu = conditions.Sg_Cu;
            _t0 = conditions.T0;
        }

        public InitialConditions()
        {
        }

        /// <summary>
        /// Частота
        /// </summary>
        public double F
        {
            get { return _f; }
            set { _f = value; }
        }

        /// <summary>
        /// Радиус жилы снаружи
        /// </summary>
        public double R1
        {
            get { return _r1; }
            set { _r1 = value; }
        }

        /// <summary>
        /// Проводимость меди
        /// </summary>
        public double GammaCu
        {
            get { return _gammaCu; }
            set { _gammaCu = value; }
        }

        /// <summary>
        /// Альфа меди
        /// </summary>
        public double AlfaCu
        {
            get { return _alfaCu; }
            set { _alfaCu = value; }
        }

        /// <summary>
        /// Площадь сеченния меди
        /// </summary>
        public double Sg_Cu
        {
            get { return _sg_Cu; }
            set { _sg_Cu = value; }
        }

        /// <summary>
        /// Радиус жилы изнутри
        /// </summary>
        public double R2
        {
            get { return _r2; }
            set { _r2 = value; }
        }

        /// <summary>
        /// Теплопроводность полиэтилена
        /// </summary>
        public double Lymda_pe
        {
            get { return _lymda_pe; }
            set { _lymda_pe = value; }
        }

        /// <summary>
        /// Радиус оболочки снаружи
        /// </summary>
        public double R3
        {
            get { return _r3; }
            set { _r3 = value; }
        }

        /// <summary>
        /// Площадь сечения экрана из меди
        /// </summary>
        public double Se_Cu
        {
            get { return _se_Cu; }
            set { _se_Cu = value; }
        }

        /// <summary>
        /// Радиус оболочки изнутри
        /// </summary>
        public double R4
        {
            get { return _r4; }
            set { _r4 = value; }
        }

        /// <summary>
        /// Теплопроводність ґрунту
        /// </summary>
        public double Lymda_Gr
        {
            get { return _lymda_Gr; }
            set { _lymda_Gr = value; }
        }

        /// <summary>
        /// Глубина прокладки кабеля
        /// </summary>
        public double L
        {
            get { return _l; }
            set { _l = value; }
        }

        /// <summary>
        /// Начальная температура грунта на глубине l
        /// </summary>
        public double T0
        {
            get { return _t0; }
            set { _t0 = value; }
        }

        /// <summary>
        /// Конструкция прокладки
        /// </summary>
        public CableConstruction Construction
        {
            get { return _construction; }
            set { _construction = value; }
        }
    }

    /// <summary>
    /// Сигналы присутствующие на входе алгоритма определения длительно допустимого тока
    /// </summary>
    public sealed class InputData
    {
        private double _tgA;
        private double _tgB;
        private double _tgC;
        private double _teA;
        private double _teB;
        private double _teC;
        private double _igA;
        private double _igB;
        private double _igC;
        private double _ieA;
        private double _ieB;
        private double _ieC;

        /// <summary>
        /// Измеренная температура жил фазы А или (12-О)
        /// </summary>
        public double TgA
        {
            get { return _tgA; }
            set { _tgA = value; }
        }

        /// <summary>
        /// Измеренная температура жил фазы B или (23-О)
        /// </summary>
        public double TgB
        {
            get { return _tgB; }
            set { _tgB = value; }
        }

        /// <summary>
        /// Измеренная температура жил фазы C или (31-О)
        /// </summary>
        public double TgC
        {
            get { return _tgC; }
            set { _tgC = value; }
        }

        /// <summary>
        /// Измеренная температура оболочек фазы А или (12-О)
        /// </summary>
        public double TeA
        {
            get { return _teA; }
            set { _teA = value; }
        }

        /// <summary>
        /// Измеренная температура оболочек фазы B или (23-О)
        /// </summary>
        public double TeB
        {
            get { return _teB; }
            set { _teB = value; }
        }

        /// <summary>
        /// Измеренная температура оболочек фазы C или (31-О)
        /// </summary>
        public double TeC
        {
            get { return _teC; }
            set { _teC = value; }
        }

        /// <summary>
        /// Ток фазы A или (12-О)
        /// </summary>
        public double IgA
        {
            get { return _igA; }
            set { _igA = value; }
        }

        /// <summary>
        /// Ток фазы B или (23-О)
        /// </summary>
        public double IgB
        {
            get { return _igB; }
            set { _igB = value; }
        }

        /// <summary>
        /// Ток фазы C или (31-О)
        /// </summary>
        public double IgC
        {
            get { return _igC; }
            set { _igC = value; }
        }

        /// <summary>
        /// Ток экрана фазы А или (12-О)
        /// </summary>
        public double IeA
        {
            get { return _ieA; }
            set { _ieA = value; }
        }

        /// <summary>
        /// Ток экрана фазы B или (23-О)
        /// </summary>
        public double IeB
        {
            get { return _ieB; }
            set { _ieB = value; }
        }

        /// <summary>
        /// Ток экрана фазы С или (31-О)
        /// </summary>
        public double IeC
        {
            get { return _ieC; }
            set { _ieC = value; }
        }
    }

    /// <summary>
    /// Токи фаз
    /// </summary>
    public sealed class Current
    {
        private double _igA;
        private double _igB;
        private double _igC;

        /// <summary>
        /// Ток фазы А или (12-О)
        /// </summary>
        public double IgA
        {
            get { return _igA; }
            set { _igA = value; }
        }

        /// <summary>
        /// Ток фазы B или (23-О)
        /// </summary>
        public double IgB
        {
            get { return _igB; }
            set { _igB = value; }
        }

        /// <summary>
        /// Ток фазы C или (31-О)
        /// </summary>
        public double IgC
        {
            get { return _igC; }
            set { _igC = value; }
        }
    }

    /// <summary>
    /// Алгоритм определения длительно допустимого тока
    /// </summary>
    public sealed class PermissibleCurrentCalculation
    {
        private InitialConditions _conditions = new InitialConditions();
        private Current _permissibleCurrent = new Current();
        private long _device;
        private int _offset;
        private double _kA;
        private double _kB;
        private double _kC;
        private double _rgA;
        private double _rgB;
        private double _rgC;
        private double _reA;
        private double _reB;
        private double _reC;
        private double _rgmA;
        private double _rgmB;
        private double _rgmC;
        private double remA;
        private double _remB;
        private double _remC;
        private double _rti;
        private double _rto;
        private double _rtgrA;
        private double _rtgrB;
        private double _rtgrC;
        private double _dAB;
        private double _dAC;
        private double _dBC;
        private double _dAiB;
        private double _dAiC;
        private double _dBiC;

        /// <summary>
        /// Расчетные данные
        /// </summary>
        public InitialConditions Conditions
        {
            get { return _conditions; }
            // Assigning a new object recomputes every derived resistance and resets the estimate.
            // Changing a property of the current object in place does neither.
            set
            {
                _conditions = value;
                NewInitialConditions();
            }
        }

        /// <summary>
        /// Устройство, к которому прикреплен данный алгоритм расчета
        /// </summary>
        public long Device
        {
            get { return _device; }
            set { _device = value; }
        }

        /// <summary>
        /// Смещение в модбасе
        /// </summary>
        public int Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        public PermissibleCurrentCalculation(long device, int offset, InitialConditions initialConditions)
        {
            // Set through the property, not the field, so the derived values are built before
            // first use.
            Conditions = initialConditions;
            _device = device;
            _offset = offset;
        }

        /// <summary>
        /// Builds the electrical and thermal resistances from Conditions. It must end with Reset,
        /// because Reset reads the distances computed here.
        /// </summary>
        private void NewInitialConditions()
        {
            // Axis spacing between neighbouring cables, taken as four outer radii. For example, R4
            // = 0.0559 gives 0.2236.
            double dp = 4 * Conditions.R4;
            double sgCu = Math.PI * Math.Pow(Conditions.R1, 2);
            double seCu = Math.PI * (Math.Pow(Conditions.R3, 2) - Math.Pow(Conditions.R2, 2));
            double smallR_t = Conditions.GammaCu * Conditions.Sg_Cu / sgCu;
            double smallR_e = Conditions.GammaCu * Conditions.Se_Cu / seCu;
            double R_t = 1 / (smallR_t * sgCu);
            double R_e = 1 / (smallR_e * seCu);
            double My1 = 1;     //Магнитная проницаемость жилы
            double My2 = (Conditions.R3 - Conditions.R2) / (Conditions.R3 + Conditions.R2) *
                         Math.Pow((Conditions.R3 + 2 * Conditions.R2) / (Conditions.R3 + Conditions.R2), 2);//Магнитная проницаемость экрана
            double ho1 = 1; //Плотность тока в жиле
            double ho2 = 0.8;   //Плотность тока в экране
            // Skin and proximity arguments have the form sqrt(8·π·f·k·1e-7 / R).
            double y1t = Math.Sqrt(8 * Math.PI * Conditions.F * My1 * Math.Pow(10, -7) / R_t);
            double y2e = Math.Sqrt(8 * Math.PI * Conditions.F * My2 * Math.Pow(10, -7) / R_e);
            double y1e = Math.Sqrt(8 * Math.PI * Conditions.F * ho1 * Math.Pow(10, -7) / R_t);
            double y2e_such = Math.Sqrt(8 * Math.PI * Conditions.F * ho2 * Math.Pow(10, -7) / R_e);
            // Skin factor x⁴/(192+0.8x⁴). It grows with x and stays below 1/0.8 = 1.25.
            double yt = Math.Pow(y1t, 4) / (192 + 0.8 * Math.Pow(y1t, 4));
            double ye = Math.Pow(y2e, 4) / (192 + 0.8 * Math.Pow(y2e, 4));

            double Pt21T;
            double Pt21F;
            double Pt21Xf;
            double Pe21T;
            double Pe21F;
            double Pe21Xf;
            // For Plane laying, phases A and C use spacing dp·√2 in the proximity term and phase B
            // uses dp. Any other construction gives all phases the same term.
            if (Conditions.Construction == CableConstruction.Plane)
            {
                Pt21T = Math.Pow(y1e, 4) / (192 + 0.8 * Math.Pow(y1e, 4)) *
                         Math.Pow(2 * Conditions.R1 / (dp * Math.Sqrt(2)), 2) *
                         (0.312 * Math.Pow(2 * Conditions.R1 / (dp * Math.Sqrt(2)), 2) +
                          1.18 /
                          (Math.Pow(y1e, 4) / (192 + 0.8 * Math.Pow(y1e, 4)) + 0.27));
                Pt21F = Math.Pow(y1e, 4) / (192 + 0.8 * Math.Pow(y1e, 4)) * Math.Pow(2 * Conditions.R1 / dp, 2) *
                        (0.312 * Math.Pow(2 * Conditions.R1 / dp, 2) +
                         1.18 /
                         (Math.Pow(y1e, 4) / (192 + 0.8 * Math.Pow(y1e, 4)) + 0.27));
                Pt21Xf = Pt21T;
                Pe21T = Math.Pow(y2e_such, 4) / (192 + 0.8 * Math.Pow(y2e_such, 4)) *
                         Math.Pow(2 * Conditions.R3 / (dp * Math.Sqrt(2)), 2) *
                         (0.312 * Math.Pow(2 * Conditions.R3 / (dp * Math.Sqrt(2)), 2) +
                          1.18 /
                          (Math.Pow(y2e_such, 4) / (192 + 0.8 * Math.Pow(y2e_such, 4)) + 0.27));
                Pe21F = Math.Pow(y2e_such, 4) / (192 + 0.8 * Math.Pow(y2e_such, 4)) *
                        Math.Pow(2 * Conditions.R3 / dp, 2) *
                        (0.312 * Math.Pow(2 * Conditions.R3 / dp, 2) +
                         1.18 /
                         (Math.Pow(y2e_such, 4) / (192 + 0.8 * Math.Pow(y2e_such, 4)) + 0.27));
                Pe21Xf = Pe21T;
            }
            else
            {
                Pt21T = Math.Pow(y1e, 4) / (192 + 0.8 * Math.Pow(y1e, 4)) * Math.Pow(2 * Conditions.R1 / dp, 2) *
                        (0.312 * Math.Pow(2 * Conditions.R1 / dp, 2) +
                         1.18 /
                         (Math.Pow(y1e, 4) / (192 + 0.8 * Math.Pow(y1e, 4)) + 0.27));
                Pt21F = Pt21T;
                Pt21Xf = Pt21T;

                Pe21T = Math.Pow(y2e_such, 4) / (192 + 0.8 * Math.Pow(y2e_such, 4)) *
                        Math.Pow(2 * Conditions.R3 / dp, 2) *
                        (0.312 * Math.Pow(2 * Conditions.R3 / dp, 2) +
                         1.18 /
                         (Math.Pow(y2e_such, 4) / (192 + 0.8 * Math.Pow(y2e_such, 4)) + 0.27));
                Pe21F = Pe21T;
                Pe21Xf = Pe21T;
            }
            _rgA = R_t * (1 + yt + Pt21T);
            _rgB = R_t * (1 + yt + Pt21F);
            _rgC = R_t * (1 + yt + Pt21Xf);
            _reA = R_e * (1 + ye + Pe21T);
            _reB = R_e * (1 + ye + Pe21F);
            _reC = R_e * (1 + ye + Pe21Xf);
            // Scales resistance from 20 °C to 90 °C: 1 + 0.0039·70 = 1.273 with the default alpha.
            _rgmA = _rgA * (1 + Conditions.AlfaCu * 70);
            _rgmB = _rgB * (1 + Conditions.AlfaCu * 70);
            _rgmC = _rgC * (1 + Conditions.AlfaCu * 70);
            remA = _reA * (1 + Conditions.AlfaCu * 70);
            _remB = _reB * (1 + Conditions.AlfaCu * 70);
            _remC = _reC * (1 + Conditions.AlfaCu * 70);
            // Insulation thermal resistance ln(R2/R1)/(2πλ). With the defaults, ln(0.0469/0.0214)
            // = 0.785 and 2π·0.235 = 1.477, giving about 0.53.
            _rti = Math.Log(Conditions.R2 / Conditions.R1) / (2 * Math.PI * Conditions.Lymda_pe);
            _rto = Math.Log(Conditions.R4 / Conditions.R3) / (2 * Math.PI * Conditions.Lymda_pe);
            // A to C is twice the neighbour spacing because A and C are the outer cables.
            _dAB = 4 * Conditions.R4;
            _dAC = 8 * Conditions.R4;
            _dBC = 4 * Conditions.R4;
            // Distance to the mirror image of the other cable: sqrt(d² + (2L)²), where 2L is twice
            // the laying depth.
            _dAiB = Math.Sqrt(Math.Pow(_dAB, 2) + 4 * Math.Pow(Conditions.L, 2));
            _dAiC = Math.Sqrt(Math.Pow(_dAC, 2) + 4 * Math.Pow(Conditions.L, 2));
            _dBiC = Math.Sqrt(Math.Pow(_dBC, 2) + 4 * Math.Pow(Conditions.L, 2));

            Reset();
        }

        public Current PermissibleCurrent
        {
            get { return _permissibleCurrent; }
            set { _permissibleCurrent = value; }
        }

        /// <summary>
        /// Discards what has been learned from measurements and returns to the design-data
        /// estimate.
        /// </summary>
        public void Reset()
        {
            // Starting sheath-to-core current ratio, used until the first measurement replaces it.
            _kA = 0.2;
            _kB = 0.2;
            _kC = 0.2;
            // Soil thermal resistance for a cable at depth L, multiplied by image-distance ratios
            // for the neighbouring cables.
            _rtgrA = 1 / (2 * Math.PI * Conditions.Lymda_Gr) *
                     Math.Log((Conditions.L / Conditions.R4 + Math.Sqrt(Math.Pow(Conditions.L / Conditions.R4, 2) +
                              Conditions.L / Conditions.R4)) * (_dAiB / _dAB) * (_dAiC / _dAC));
            _rtgrB = 1 / (2 * Math.PI * Conditions.Lymda_Gr) *
                     Math.Log((Conditions.L / Conditions.R4 + Math.Sqrt(Math.Pow(Conditions.L / Conditions.R4, 2) +
                              Conditions.L / Conditions.R4)) * (_dAiB / _dAB) * (_dAiB / _dAB));
            _rtgrC = 1 / (2 * Math.PI * Conditions.Lymda_Gr) *
                     Math.Log((Conditions.L / Conditions.R4 + Math.Sqrt(Math.Pow(Conditions.L / Conditions.R4, 2) +
                              Conditions.L / Conditions.R4)) * (_dBiC / _dBC) *
                              (_dAiC / _dAC));
            // I = sqrt((90 − T0) / (k²·Re90·(Rto+Rgr) + Rg90·(Rti+Rto+Rgr))). With T0 = 10 the
            // numerator is 80. If T0 is above 90, the root of a negative number gives NaN.
            _permissibleCurrent.IgA = Math.Sqrt((90.0 - Conditions.T0) / (_kA * _kA * remA * (_rto + _rtgrA) +
                                                                          _rgmA * (_rti + _rto + _rtgrA)));
            _permissibleCurrent.IgB = Math.Sqrt((90.0 - Conditions.T0) / (_kB * _kB * _remB * (_rto + _rtgrB) +
                                                                          _rgmB * (_rti + _rto + _rtgrB)));
            _permissibleCurrent.IgC = Math.Sqrt((90.0 - Conditions.T0) / (_kC * _kC * _remC * (_rto + _rtgrC) +
                                                                          _rgmC * (_rti + _rto + _rtgrC)));
        }

        //Любое новое измерение вносит свою лепту, тем самым постоянно нулевое отклонение можно исключить
        //Также длительность Т займет не ноль кол-во попыток за расчет, а одну попытку для одного расчета
        //Данные могут сами корректироваться при углублении в решение задачи
        public Current Calculation(InputData inputData)
        {
            // The ratio is taken straight from the measured currents. A zero core current gives
            // infinity or NaN, and that carries into the current limits.
            _kA = inputData.IeA / inputData.IgA;
            _kB = inputData.IeB / inputData.IgB;
            _kC = inputData.IeC / inputData.IgC;
            // Core loss uses the measured core temperature against a 20 °C reference resistance.
            // The permissible-current formula uses the fixed 90 °C values instead.
            double pgmA = Math.Pow(inputData.IgA, 2) * _rgA * (1 + Conditions.AlfaCu * (inputData.TgA - 20));
            double pgmB = Math.Pow(inputData.IgB, 2) * _rgB * (1 + Conditions.AlfaCu * (inputData.TgB - 20));
            double pgmC = Math.Pow(inputData.IgC, 2) * _rgC * (1 + Conditions.AlfaCu * (inputData.TgC - 20));
            double prmA = Math.Pow(inputData.IeA, 2) * _reA * (1 + Conditions.AlfaCu * (inputData.TeA - 20));
            double prmB = Math.Pow(inputData.IeB, 2) * _reB * (1 + Conditions.AlfaCu * (inputData.TeB - 20));
            double prmC = Math.Pow(inputData.IeC, 2) * _reC * (1 + Conditions.AlfaCu * (inputData.TeC - 20));
            // Soil resistance implied by the measurement: the sheath temperature rise over the
            // total loss, less the outer insulation. Zero total loss keeps the previous estimate.
            double rtgrA = pgmA + prmA != 0 ? (inputData.TeA - Conditions.T0) / (pgmA + prmA) - _rto : _rtgrA;
            double rtgrB = pgmB + prmB != 0 ? (inputData.TeB - Conditions.T0) / (pgmB + prmB) - _rto : _rtgrB;
            double rtgrC = pgmC + prmC != 0 ? (inputData.TeC - Conditions.T0) / (pgmC + prmC) - _rto : _rtgrC;
            // Each sample gets weight 1/11, so noise is smoothed out. For example, old 1.0 and new
            // 2.0 give (1.0 + 0.2)/1.1 = 1.091.
            _rtgrA = (_rtgrA + 0.1 * rtgrA) / 1.1;
            _rtgrB = (_rtgrB + 0.1 * rtgrB) / 1.1;
            _rtgrC = (_rtgrC + 0.1 * rtgrC) / 1.1;
            _permissibleCurrent.IgA = Math.Sqrt((90.0 - Conditions.T0) / (_kA * _kA * remA * (_rto + _rtgrA) +
                                                                          _rgmA * (_rti + _rto + _rtgrA)));
            _permissibleCurrent.IgB = Math.Sqrt((90.0 - Conditions.T0) / (_kB * _kB * _remB * (_rto + _rtgrB) +
                                                                          _rgmB * (_rti + _rto + _rtgrB)));
            _permissibleCurrent.IgC = Math.Sqrt((90.0 - Conditions.T0) / (_kC * _kC * _remC * (_rto + _rtgrC) +
                                                                          _rgmC * (_rti + _rto + _rtgrC)));
            // Returns the same Current object every call, updated in place, so a caller that keeps
            // it sees later results.
            return _permissibleCurrent;
        }
    }
}
