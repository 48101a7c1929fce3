/*
 * Backs the Turno Razor page with an empty GET handler that loads no data.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ralsaLia.Pages
{
    public class TurnoModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
