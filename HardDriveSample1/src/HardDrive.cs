/*
 * Holds one serial-number string behind a property that reads and writes it unchanged.
 */
namespace HardDriveSample1
{
    class HardDrive
    {
        private string serialno;
        public string SerialNo
        {
            get
            { 
                return serialno;
            }
            set
            {
                serialno = value;
            }
        }

    }
}
