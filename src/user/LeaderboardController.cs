/*
 * Routes requests under user/Leaderboard and keeps the injected database context in a read-only
 * field.
 */
using Microsoft.AspNetCore.Mvc;
using SongeetUtils;

namespace AlvoDor.Controllers.user
{
    [Route("user/[controller]")]
    [ApiController]
    public class LeaderboardController : ControllerBase
    {
        private readonly DBContext dbContext;
        public LeaderboardController(DBContext context)
        {
            dbContext = context;
        }
    }
}
