/*
 * Declares an empty query evaluator with only a default constructor.
 */
using ALBELOR;
using ALBELOR.Math;
using ALBELOR.Data;

namespace ALBELOR.Data
{
    public class QueryEval
    {
        public QueryEval()
        {
        }
    }
}
