namespace BrasaVia
{
    /// <summary>
    /// Параметр прибора: поле ввода окна дополнительных параметров и его регистр
    /// </summary>
    public class Param
    {
        public string editname;     // имя поля ввода в advancedparams.xaml
        public bool readOnly;       // только чтение
        public bool total_diskret;  // разрядность берётся из diskret канала по его единице
        public int discret;         // собственная разрядность
        public int intval;          // значение в регистре
        public ushort reg;          // адрес регистра
    }

    /// <summary>
    /// Газоанализатор на линии RS-485
    /// </summary>
    public class Advant
    {
        public byte Adress;
        public bool ServiceMode;
        public int tParam;
        public Param[] lParams;
        public int[] unit_mg = new int[4];  // единица канала: 0 - % НКПР, 1 - мг/м³
    }
}
