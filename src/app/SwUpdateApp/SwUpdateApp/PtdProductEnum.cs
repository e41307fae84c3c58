/*
 * Lists the instrument products whose setup and features the update form selects between.
 */
namespace SwUpdateApp
  {
  internal enum PtdProductEnum
    {
    DCC1448 = 0,
    PQC3048 = 1,
    PIO9216 = 2,
    BTC4148 = 3,
    BQC4148 = 4,
    }
  }
