/*
 * Plain list of MouseAction delegates, held and copied by MouseActionsIo.
 */
using System.Collections.Generic;
using GarsaNo;

namespace GarsaNo.Eto
{
	public class MouseActionsList : List<MouseAction>
	{

		public MouseActionsList()
			: base()
		{
		}
	}
}
