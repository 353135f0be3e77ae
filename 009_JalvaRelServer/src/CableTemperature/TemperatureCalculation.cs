using System;

namespace CableTemperature
{
    /// <summary>
    /// Расчет температуры жилы кабеля по температуре поверхности и току
    /// </summary>
    public sealed class TemperatureCalculator
    {
        private double r2;
        private double Ri;
        private double Cg;
        private double Ci1;
        private double Ci2;
        private double pwi;
        private double C1;
        private double C2;
        private double Rg_;
        private double x_sg;
        private double y_sg;
        private double Rg;
        private double[] Tg;
        private double[] Uc2;
        private double[] ic1;
        private double[] ic2;
        private InputParameters p;

        public TemperatureCalculator(uint id, InputParameters parameters)
        {
            Id = id;
            p = parameters;
            // Splits the insulation at the geometric-mean radius into two layers, each with its
            // own heat capacity.
            r2 = Math.Sqrt(p.R1 * p.R3);
            Ri = Math.Log(r2 / p.R1) / (2 * Math.PI * p.Lymda_pe);
            // Heat capacities per metre, each the product of specific heat, density and area.
            Cg = p.Ccu * p.Plcu * p.Sg_k;
            Ci1 = p.Cpe * p.Plpe * Math.PI * (Math.Pow(r2, 2) - Math.Pow(p.R1, 2));
            Ci2 = p.Cpe * p.Plpe * Math.PI * (Math.Pow(p.R3, 2) - Math.Pow(r2, 2));
            // Fraction of the inner layer's capacity assigned to the core node. The remainder goes
            // to the second node.
            pwi = 1 / (2 * Math.Log(r2 / p.R1)) - 1 / (Math.Pow(r2 / p.R1, 2) - 1);
            C1 = Cg + pwi * Ci1;
            C2 = (1 - pwi) * Ci1 + pwi * Ci2;
            // Divides the resistance input by 1000 before use.
            Rg_ = p.Rg_k / 1000;
            x_sg = Math.Sqrt(8 * Math.PI * p.F * p.K_sg * Math.Pow(10, -7) / Rg_);
            y_sg = Math.Pow(x_sg, 4) / (192 + 0.8 * Math.Pow(x_sg, 4));
            Rg = Rg_ * (1 + y_sg);
        }

        public uint Id { get; private set; }

        /// <summary>
        /// Each array element is handled as an independent cable point. Ig is one current shared by
        /// all of them.
        /// </summary>
        public double[] Calculate(double[] Ts, double Ig)
        {
            // An empty input returns null and leaves the state untouched.
            if (Ts.Length == 0) return null;
            int count = Ts.Length;
            // The first call only seeds the state and returns core temperatures equal to Ts,
            // because the initial loss Pg0 is zero. The state's array length is fixed here. A
            // later call with a different length throws from For.
            if (Tg == null || Uc2 == null || ic1 == null || ic2 == null)
            {
                double Pg0 = 0;
                Tg = Ts.For(pp => pp + Pg0 * 2 * Ri);
                Uc2 = Ts.For(pp => pp + Pg0 * 2 * Ri);
                ic1 = Tg.For(pp => pp - 20).For(pp => pp * p.AlfaG).For(pp => pp + 1)
                        .For(pp => pp * Rg * Math.Pow(Ig, 2));
                ic2 = new double[count];
                return Tg;
            }
            // Joule loss is evaluated at the previous step's core temperature, not the one being
            // solved for.
            double[] power = Tg.For(pp => pp - 20).For(pp => pp * p.AlfaG).For(pp => pp + 1)
                               .For(pp => pp * Rg * Math.Pow(Ig, 2));
            // Each capacitance over step H is replaced by a resistance H/(2C) and a history
            // source, in the style of a trapezoidal companion model.
            double Rc1 = p.H / (2 * C1);
            double[] source1 = Tg.For(pp => pp / Rc1).For(ic1, (ii, jj) => ii + jj);
            double Rc2 = p.H / (2 * C2);
            double[] source2 = ic2.For(pp => pp * Rc2).For(Uc2, (ii, jj) => ii + jj);
            double[] voltage1 = power.For(source1, (ii, jj) => ii + jj).For(pp => pp * Rc1);
            double[] current1 = voltage1.For(pp => pp / (Rc1 + Ri));
            double[] current2 = source2.For(pp => pp / Rc2);
            double[] currentS = Ts.For(pp => pp / Ri);
            // Node potential is the sum of the injected currents divided by the sum of the branch
            // conductances.
            double[] node = current1.For(current2, (ii, jj) => ii + jj).For(currentS, (ii, jj) => ii + jj)
                                    .For(pp => pp / (1 / (Rc1 + Ri) + 1 / Rc2 + 1 / Ri));
            // The history terms must be updated after the node is solved, since the next step
            // reads them.
            ic1 = power.For(node.For(voltage1, (ii, jj) => ii - jj).For(pp => pp / (Rc1 + Ri)), (kk, ll) => kk + ll);
            ic2 = node.For(source2, (ii, jj) => ii - jj).For(pp => pp / Rc2);
            // The core temperature is the node value minus the drop across Ri on the core branch.
            Tg = node.For(voltage1, (ii, jj) => ii - jj).For(ii => ii * Ri).For(ii => ii / (Rc1 + Ri))
                     .For(node, (ii, jj) => jj - ii);
            Uc2 = node;
            return Tg;
        }
    }

    /// <summary>
    /// Класс для перемножения(разделения) коллекций
    /// </summary>
    public static class IEnumerableTools
    {
        /// <summary>
        /// Делает действие для каждого из элементов в массиве
        /// </summary>
        /// <typeparam name="T">Тип массива</typeparam>
        /// <param name="array">Массив</param>
        /// <param name="action">Действие</param>
        /// <exception cref="Exception">Если массив пустой</exception>
        public static void ForThis<T>(this T[] array, Func<T, T> action)
        {
            // Modifies the array in place. Use For to keep the source unchanged.
            if (array == null) throw new Exception("Array is NULL!");
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = action(array[i]);
            }
        }

        /// <summary>
        /// Делает действие для каждого из элементов в массиве и возвращает массий после операции, а исходный массив не изменяется
        /// </summary>
        /// <typeparam name="T">Тип массива</typeparam>
        /// <param name="array">Массив</param>
        /// <param name="action">Действие</param>
        /// <exception cref="Exception">Если массив пустой</exception>
        public static T[] For<T>(this T[] array, Func<T, T> action)
        {
            // Always allocates a new array, so the source is never changed.
            if (array == null) throw new Exception("Array is NULL!");
            T[] res = new T[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                res[i] = action(array[i]);
                res[i] = action(array[i]);
            }
            return res;
        }

        /// <summary>
        /// Делает действие для каждого из элементов в двух массивов и возвращает массий после операции, а исходный массив не изменяется
        /// </summary>
        /// <typeparam name="T">Тип первого массива</typeparam>
        /// <typeparam name="T1">Тип второго массива</typeparam>
        /// <param name="array">Первый массив</param>
        /// <param name="other">Второй массив</param>
        /// <param name="action">действие</param>
        /// <exception cref="Exception">Если какой-то из массивов пустой</exception>
        public static T[] For<T, T1>(this T[] array, T1[] other, Func<T, T1, T> action)
        {
            // The message says null, but it is also thrown when the two lengths differ.
            if (array == null || other == null || other.Length != array.Length) throw new Exception("Array is NULL!");
            T[] res = new T[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                res[i] = action(array[i], other[i]);
            }
            return res;
        }
    }

    /// <summary>
    /// Defaults match the fields of TotalInitialParameters with the same names and comments.
    /// </summary>
    public class InputParameters
    {
        private double _f = 50;          //Частота
        private double _sg_k = 0.0012;   //Сечение кабеля  
        private double _r1 = 0.0214;     //Радиус жилы снаружи 
        private double _r3 = 0.0469;     //Радиус оболочки снаружи
        private double _alfaG = 0.0039;  //Альфа меди
        private double _lymda_pe = 0.235;//Теплопроводность полиэтилена
        private double _k_sg = 1;        //Коэффициент заполнения внутреннего пространства
        private double _rg_k = 0.0151;   //Сопротивление 1 м токопроводящей жилы
        private double _plcu = 8920;     //Плотность проводника
        private double _ccu = 393;       //Удельная теплоемкость проводника
        private double _plpe = 930;      //Плотность оболочки из полиэтилена
        private double _cpe = 2350;      //Удельная теплоемкость полиэтилена

        /// <summary>
        /// Step of the time integration. It sets the companion resistances H/(2C).
        /// </summary>
        private int _h = 1200;         //Шаг расчета

        /// <summary>
        /// Takes only the subset it needs. Sg_k comes from Sg_Cu and R3 comes from R3 of the full
        /// set.
        /// </summary>
        public InputParameters(TotalInitialParameters conditions)
        {
            _alfaG = conditions.AlfaCu;
            _ccu = conditions.Ccu;
            _cpe = conditions.Cpe;
            _f = conditions.F;
            _h = conditions.H;
            _k_sg = conditions.K_sg;
            _lymda_pe = conditions.Lymda_pe;
            _plcu = conditions.Plcu;
            _plpe = conditions.Plpe;
            _r1 = conditions.R1;
            _r3 = conditions.R3;
            _rg_k = conditions.Rg_k;
            _sg_k = conditions.Sg_Cu;
        }

        public InputParameters()
        {
        }

        public double F
        {
            get { return _f; }
            set { _f = value; }
        }

        public double Sg_k
        {
            get { return _sg_k; }
            set { _sg_k = value; }
        }

        public double R1
        {
            get { return _r1; }
            set { _r1 = value; }
        }

        public double R3
        {
            get { return _r3; }
            set { _r3 = value; }
        }

        public double AlfaG
        {
            get { return _alfaG; }
            set { _alfaG = value; }
        }

        public double Lymda_pe
        {
            get { return _lymda_pe; }
            set { _lymda_pe = value; }
        }

        public double K_sg
        {
            get { return _k_sg; }
            set { _k_sg = value; }
        }

        public double Rg_k
        {
            get { return _rg_k; }
            set { _rg_k = value; }
        }

        public double Plcu
        {
            get { return _plcu; }
            set { _plcu = value; }
        }

        public double Ccu
        {
            get { return _ccu; }
            set { _ccu = value; }
        }

        public double Plpe
        {
            get { return _plpe; }
            set { _plpe = value; }
        }

        public double Cpe
        {
            get { return _cpe; }
            set { _cpe = value; }
        }

        public int H
        {
            get{ return _h; }
            set{ _h = value; }
        }
    }

    /// <summary>
    /// Full parameter set that feeds both InitialConditions and InputParameters.
    /// </summary>
    public sealed class TotalInitialParameters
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


        private double _k_sg = 1;  //Коэффициент заполнения внутреннего пространства
        private double _Rg_k = 0.0151;   //Сопротивление 1 м токопроводящей жилы
        private double _Plcu = 8920;     //Плотность проводника
        private double _ccu = 393;       //Удельная теплоемкость проводника
        private double _plpe = 930;      //Плотность оболочки из полиэтилена
        private double _cpe = 2350;      //Удельная теплоемкость полиэтилена

        private int _h = 1200;         //Шаг расчета

        #region Свойства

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

        public double K_sg
        {
            get { return _k_sg; }
            set { _k_sg = value; }
        }

        public double Rg_k
        {
            get { return _Rg_k; }
            set { _Rg_k = value; }
        }

        public double Plcu
        {
            get { return _Plcu; }
            set { _Plcu = value; }
        }

        public double Ccu
        {
            get { return _ccu; }
            set { _ccu = value; }
        }

        public double Plpe
        {
            get { return _plpe; }
            set { _plpe = value; }
        }

        public double Cpe
        {
            get { return _cpe; }
            set { _cpe = value; }
        }

        public int H
        {
            get { return _h; }
            set { _h = value; }
        }
        #endregion
    }
}
