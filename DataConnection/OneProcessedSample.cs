/*
 * Carries one processed dyno reading as plain public fields: engine, wheel and roller figures, aux
 * channels and gear ratio.
 */
namespace DataConnection
{
    public class OneProcessedSample
    {
        public double engineRPM, timeStamp, engineHP, engineTorque, wheelHP, wheelTorque, wheelHP1, wheelTorque1, wheelHP2, wheelTorque2, aux1, EGT, aux2, aux3, instantEngineRPM, roller1RPM, roller2RPM, instantRoller1RPM, instantRoller2RPM;
        public float gearRatio;
    }
}
