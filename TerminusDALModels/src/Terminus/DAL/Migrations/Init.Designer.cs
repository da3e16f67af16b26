using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Terminus.DAL;

#nullable disable

namespace Terminus.DAL.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20250910121222_Init")]
    public partial class Init : Migration
    {
    }
}
