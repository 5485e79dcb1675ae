namespace Fenbetix.Core.Setup;

/// <summary>설정 화면이 쓰는 파라미터 값의 이름들.</summary>
public static class SetupCatalog
{
    /// <summary><c>BATT_MONITOR</c> 값.</summary>
    public static class BatteryMonitor
    {
        /// <summary>
        /// Zero means no battery monitor. Values 1 and 2 have no name in this catalog.
        /// </summary>
        public const int None = 0;

        /// <summary>보드 내장 ADC로 전압만 잰다.</summary>
        public const int AnalogVoltageOnly = 3;

        /// <summary>INA226이 전압과 전류를 잰다.</summary>
        public const int Ina226 = 4;
    }
}
